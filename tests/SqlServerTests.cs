using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using SPIDBLib;
using SPIStdBaseLib;
using SqlServerStandIn;
using Xunit;

namespace SPIDBLib.Tests
{
    // SPIAdoNet on SQL Server, each test against its own SQL Server stand-in (stubs/SqlServerStandIn) and SQLite file.
    public class SqlServerTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own temp file;
        /// the log, info and lock paths are derived from it.
        /// </summary>
        private readonly string DBFile = Path.GetTempFileName();

        /// <summary>
        /// The unreachable-server test replaces "Timeout=5" in this string, so keep that exact
        /// text.
        /// </summary>
        private static string ConnectionString(int Port) =>
            "Data Source=127.0.0.1," + Port + ";Initial Catalog=shop;User ID=sa;Password=secret;Connection Timeout=5";

        /// <summary>
        /// TdsServer is given port 0 and its Port property is read back; the third OpenDatabase
        /// argument is true here and false in the failing test.
        /// </summary>
        private SPIAdoNet Open(byte Version = 16)
        {
            var Server = new TdsServer(0, DBFile, Version);
            var Db = new SPIAdoNet();
            Db.SaveConnectionInfo("", "127.0.0.1," + Server.Port, "shop");
            bool Opened = false;
            Assert.Equal(0, Db.OpenDatabase(ConnectionString(Server.Port), ref Opened, true));
            Assert.True(Opened);
            return Db;
        }

        private object Query(string SQL)
        {
            using (var Sqlite = new SqliteConnection("Data Source=" + DBFile))
            {
                Sqlite.Open();
                var Cmd = Sqlite.CreateCommand();
                Cmd.CommandText = SQL;
                return Cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void OpenDatabaseConnectsAndFollowsTheServerVersion()
        {
            var Log = SPICommonSource.cSPI.cSPILog;
            // The log file is set before Open so the connection string gets logged, then cleared
            // so the second Open writes nothing.
            Log.LogFile = DBFile + ".log";
            var Db = Open();
            Log.LogFile = null;
            Assert.Equal(1, Db.DBOpenCount);
            Assert.True(Db.IsSqlServer2005);
            Assert.Equal("Max", Db[false]);
            Assert.Equal(4000, Db.get_MaxTextLengthNum());
            var Logged = File.ReadAllText(DBFile + ".log");
            Assert.Contains("Password=*****", Logged);
            Assert.DoesNotContain("secret", Logged);

            Db = Open(8);   // SQL Server 2000.
            Assert.False(Db.IsSqlServer2005);
            Assert.Equal("2000", Db[false]);
            Assert.Equal(2000, Db.get_MaxTextLengthNum());
            Db.Dispose();
            Assert.Null(Db.SQLDBConnection);
        }

        [Fact]
        public void StmtCacheBatchesStatementsUntilFlushedOrLong()
        {
            var Db = Open();
            Db.StmtCacheAdd("CREATE TABLE Names (Id int, Name nvarchar(50))");
            Db.StmtCacheAdd(Db.FormatSQLCommands("INSERT INTO Names VALUES (<1>, '<2>')", new[] { "1", "O'Brien" }));
            Db.StmtCacheAdd("INSERT INTO Names VALUES (2, 'Smith');");
            Db.StmtCacheAdd("INSERT INTO Names VALUES (3, 'Jones')");
            Db.StmtCacheAdd("<DELETE *> FROM Names WHERE Id = 3");   // Formatted when it runs.
            // The table is still missing, which shows that nothing in the cache has run before the
            // flush.
            Assert.Equal(0L, Query("SELECT count(*) FROM sqlite_master WHERE name = 'Names'"));
            Db.StmtCacheFlush();
            // Id 3 is absent because the formatted "<DELETE *>" statement removed it. "O'Brien"
            // survives its quote because FormatSQLCommands builds the statement that stores it.
            Assert.Equal("O'Brien|Smith", Query("SELECT group_concat(Name, '|') FROM (SELECT Name FROM Names ORDER BY Id)"));

            // The 16,000 x's plus the INSERT text exceed the limit, so no flush is needed before
            // the check.
            Db.StmtCacheAdd("INSERT INTO Names VALUES (4, '" + new string('x', 16000) + "')");   // Past 16,000 characters: runs at once.
            Assert.Equal(16000L, Query("SELECT length(Name) FROM Names WHERE Id = 4"));
        }

        [Fact]
        public void FailingStatementThrowsAndEmptiesTheCache()
        {
            var Db = Open();
            Db.StmtCacheAdd("INSERT INTO NoSuchTable VALUES (1)");
            Assert.Contains("no such table", Assert.Throws<SqlException>(() => Db.StmtCacheFlush()).Message);
            Db.StmtCacheAdd("CREATE TABLE Names (Id int)");
            // If the failed INSERT had stayed cached, this flush would throw again.
            Db.StmtCacheFlush();   // The failed statement is gone.
            Assert.Equal(1L, Query("SELECT count(*) FROM sqlite_master WHERE name = 'Names'"));
        }

        [Fact]
        public void LockPathIsTheControlTablesLockFolderOrDBInfoFolder()
        {
            var Db = Open();
            Db.DBInfoFolder = DBFile + "-info";
            // ControlValues.sql is read from the test output folder. With no LockFolder row,
            // LockPath falls back to DBInfoFolder plus a trailing backslash, and the folder is
            // created.
            Db.StmtCacheAdd(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ControlValues.sql")));
            Db.StmtCacheFlush();
            Assert.Equal(DBFile + "-info\\", Db.LockPath);
            Assert.True(Directory.Exists(DBFile + "-info\\"));

            Db.StmtCacheAdd(Db.FormatSQLCommands("INSERT INTO ControlValues VALUES ('LockFolder', '<1>')", new[] { DBFile + "-lock" }));
            Db.StmtCacheFlush();
            Assert.Equal(DBFile + "-lock\\", Db.LockPath);
            Assert.True(Directory.Exists(DBFile + "-lock\\"));
        }

        [Fact]
        public void OpenDatabaseWhereNoServerListensFailsAndCallsBack()
        {
            // The listener takes a free port and is stopped at once, so nothing listens there when
            // OpenDatabase connects.
            var Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            var Db = new SPIAdoNet();
            Db.SaveConnectionInfo("", "127.0.0.1," + Port, "shop");
            string SevereMsg = null;
            Db.SevereDBErrorCallback = Msg => SevereMsg = Msg;
            bool Opened = false;
            Assert.Equal(1010, Db.OpenDatabase(ConnectionString(Port).Replace("Timeout=5", "Timeout=1"), ref Opened, false));
            Assert.False(Opened);
            Assert.Equal(1, Db.DBOpenFails);
            Assert.Contains("class 20", SevereMsg);
        }
    }
}
