/*
 * Tests SPIAdoNet without a server. Each test builds an object with the three-argument
 * SaveConnectionInfo, for Jet with a path or for SQL Server with a server and database name. The
 * tests then check the SQL text helpers, the kind and limits that the save sets, Jet's lock
 * folder, and what OpenDatabase does when nothing can be opened.
 */
using System;
using SPIDBLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // The base library's error record is shared.

namespace SPIDBLib.Tests
{
    // What SPIAdoNet does without a database server.
    public class SPIAdoNetTests
    {
        private const string JetPath = "/data/shop.mdb";

        private static SPIAdoNet Jet()
        {
            var Db = new SPIAdoNet();
            Db.SaveConnectionInfo(JetPath, "", "");
            return Db;
        }

        private static SPIAdoNet SqlServer()
        {
            var Db = new SPIAdoNet();
            Db.SaveConnectionInfo("", "dbhost", "shop");
            return Db;
        }

        [Fact]
        public void FormatSQLCommandsReplacesThePlaceholdersOfEachDialect()
        {
            // Each placeholder has one meaning per dialect: <DELETE *> keeps the star only for
            // Jet, <DATEQUOTE> becomes ' or #, <True> becomes 1 or True, <N> becomes N or nothing,
            // <&> becomes + or &, and <.*> becomes nothing or .* (SQL Server first, then Jet).
            const string SQL = "<DELETE *> FROM T WHERE D < <DATEQUOTE>2020<DATEQUOTE> AND F = <True> AND N = <N>'a' <&> B AND T<.*>X = 1";
            Assert.Equal("DELETE FROM T WHERE D < '2020' AND F = 1 AND N = N'a' + B AND TX = 1", SqlServer().FormatSQLCommands(SQL));
            Assert.Equal("DELETE * FROM T WHERE D < #2020# AND F = True AND N = 'a' & B AND T.*X = 1", Jet().FormatSQLCommands(SQL));
            Assert.Equal("A * B", SqlServer().FormatSQLCommands("A <LEFTJOIN> B"));
            // With the stored-procedure flag, SQL Server also drops the <N> prefix.
            Assert.Equal("EXEC P 'a'", SqlServer().FormatSQLCommands("EXEC P <N>'a'", null, true));
        }

        [Fact]
        public void FormatSQLCommandsPutsInParametersWithTheirQuotesDoubled()
        {
            var Db = SqlServer();
            // A quote inside a parameter is doubled when the placeholder sits inside quotes.
            Assert.Equal("WHERE Name = N'O''Brien' AND Id = 7", Db.FormatSQLCommands("WHERE Name = <N>'<1>' AND Id = <2>", new[] { "O'Brien", "7" }));
            // With the stored-procedure flag the quotes around <1> go away and the value goes in
            // unchanged.
            Assert.Equal("EXEC P O'Brien, 7", Db.FormatSQLCommands("EXEC P '<1>', <2>", new[] { "O'Brien", "7" }, true));
            // As object values, a double is written as 1.5 and DBNull as an empty string.
            Assert.Equal("VALUES (1.5, '', 'it''s')", Db.FormatSQLCommands("VALUES (<1>, '<2>', '<3>')", null, false, new object[] { 1.5, DBNull.Value, "it's" }));
            Assert.Equal("EXEC P 2020-01-02", Jet().FormatSQLCommands("EXEC P #<1>#", null, true, new object[] { "2020-01-02" }));
        }

        [Fact]
        public void LikeHelpersTranslateWildcardsAndBracketSpecialCharacters()
        {
            var Db = SqlServer();
            Assert.Equal("a%b_c", Db.SqlLike("a*b?c"));
            Assert.Equal("50[%][_][[]x]", Db.SqlRemoveLikeCharacters("50%_[x]"));
        }

        [Fact]
        public void SQLDateTimeWritesTheLiteralOfEachDialect()
        {
            var When = new DateTime(2024, 3, 5, 14, 7, 9);
            Assert.Equal("#2024-03-05 14:07:09#", Jet().SQLDateTime(When));
            Assert.Equal("Convert(DateTime,'2024-03-05 14:07:09',120)", SqlServer().SQLDateTime(When));
            Assert.Equal("{ts'2024-03-05 14:07:09'}", SqlServer().SQLDateTime(When, true));
            // A date in year 1 is replaced by 1 January 1900, and the time of day is kept.
            Assert.Equal("Convert(DateTime,'1900-01-01 10:30:00',120)", SqlServer().SQLDateTime(new DateTime(1, 1, 1, 10, 30, 0)));
        }

        [Fact]
        public void SaveConnectionInfoSetsTheKindAndItsLimits()
        {
            var Db = Jet();
            Assert.True(Db.IsJet);
            Assert.False(Db.IsSqlServer);
            // The indexer gives the text length limit as a string: 255 for Jet. For SQL Server
            // before 2005 it is 2000, or 400 when the indexer is given true.
            Assert.Equal("255", Db[false]);
            Assert.Equal(255, Db.get_MaxTextLengthNum());
            Db = SqlServer();
            Assert.False(Db.IsJet);
            Assert.True(Db.IsSqlServer);
            Assert.False(Db.IsSqlServer2005);
            Assert.Equal("2000", Db[false]);
            Assert.Equal("400", Db[true]);
            Assert.Equal(2000, Db.get_MaxTextLengthNum());
        }

        [Fact]
        public void LockPathOfJetIsTheDatabaseFolder()
        {
            Assert.Equal("/data/", Jet().LockPath);
        }

        [Fact]
        public void OpenDatabaseWithNothingToOpenReturns1010()
        {
            bool Opened = true;
            // With no kind saved, OpenDatabase returns 1010 and sets Opened to false.
            Assert.Equal(1010, new SPIAdoNet().OpenDatabase("", ref Opened, false));
            Assert.False(Opened);
        }

        [Fact]
        public void OpenDatabaseOfJetRunsToItsErrorPathHere()
        {
            var Db = Jet();
            bool Opened = false;
            Assert.Equal(1010, Db.OpenDatabase("", ref Opened, false));   // Jet's OLE DB provider is Windows-only.
            Assert.False(Opened);
            Assert.Equal(1, Db.DBOpenFails);
            Assert.Equal(0, Db.DBOpenCount);
            // With its last argument left out, the same failure throws instead of returning a
            // code, and it still counts as a failed open.
            Assert.Throws<PlatformNotSupportedException>(() => Db.OpenDatabase("", ref Opened));
            Assert.Equal(2, Db.DBOpenFails);
        }
    }
}
