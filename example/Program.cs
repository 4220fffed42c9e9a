// A short example of SPIDBLib: run it with a SQL Server connection string (the README points it at the stand-in).
using System;
using System.Data.SqlClient;
using System.IO;
using SPIDBLib;

public static class Program
{
    public static int Main(string[] Args)
    {
        using (var Db = new SPIAdoNet())
        {
            // Args[0] must be a SQL Server connection string; without an argument this line throws
            // before any connection is opened.
            var Connection = new SqlConnectionStringBuilder(Args[0]);
            // Only the server and the catalog are passed on. As the tests' SqlServer helper shows,
            // an empty first argument together with a server name makes this a SQL Server object.
            Db.SaveConnectionInfo("", Connection.DataSource, Connection.InitialCatalog);
            bool Opened = false;
            // Zero means the database opened; any other code is printed and becomes the exit code,
            // for example 1010, which the tests get when there is nothing to open.
            int Result = Db.OpenDatabase(Args[0], ref Opened, false);
            if (Result != 0)
            {
                Console.WriteLine("OpenDatabase failed: " + Result);
                return Result;
            }
            Console.WriteLine("IsSqlServer2005: " + Db.IsSqlServer2005);
            Console.WriteLine("MaxTextLength: " + Db[false]);

            // The example's tables, new each run: customers, and the control table with the lock folder.
            Db.StmtCacheAdd("DROP TABLE IF EXISTS Customers");
            Db.StmtCacheAdd("CREATE TABLE Customers (Id int, Name nvarchar(50))");
            Db.StmtCacheAdd("DROP TABLE IF EXISTS ControlValues");
            Db.StmtCacheAdd(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ControlValues.sql")));
            // The string array fills <1> with a lock folder under the temp directory.
            Db.StmtCacheAdd(Db.FormatSQLCommands("INSERT INTO ControlValues VALUES ('LockFolder', '<1>')", new[] { Path.Combine(Path.GetTempPath(), "SPIDBLib-locks") }));
            string[] Names = { "Smith", "O'Brien", "Jones" };
            for (int I = 0; I < Names.Length; I++)
                Db.StmtCacheAdd(Db.FormatSQLCommands("INSERT INTO Customers VALUES (<1>, '<2>')", null, false, new object[] { I + 1, Names[I] }));
            Db.StmtCacheFlush();
            Console.WriteLine("Inserted: " + string.Join(", ", Names));

            Console.WriteLine("LockPath: " + Db.LockPath);
            // For SQL Server the tests show a Convert(DateTime,'yyyy-MM-dd HH:mm:ss',120)
            // expression rather than a bare literal.
            Console.WriteLine("SQLDateTime: " + Db.SQLDateTime(DateTime.Now));
        }
        return 0;
    }
}
