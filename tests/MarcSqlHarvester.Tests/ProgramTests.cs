/*
 * Runs the harvester's entry point in-process and checks its printed lines and the rows it writes
 * into the documents database. Run swaps Console.Out for a StringWriter and puts it back even if
 * Main throws. Harvest gives each run a new working folder holding the connection settings and
 * address list, then Document reads the stored row back by URL. Databases outlive each test, so
 * each test uses its own URL path to keep lookups apart.
 */
using System;
using System.IO;
using LibraryDB;
using Xunit;

namespace MarcSqlHarvester.Tests
{
    public class ProgramTests
    {
        public ProgramTests()
        {
            StandIn.Start();
        }

        /// <summary>Runs the program's Main as the command line does and returns what it printed.</summary>
        internal static string[] Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // EntryPoint is the Main of the assembly holding MarcSQLUriTransform; args is
                // wrapped as Main's single string[] argument, and reflection wraps anything Main
                // throws in TargetInvocationException.
                typeof(MarcSQLUriTransform).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            // Empty lines are dropped, so output[0] is the first line printed, which the tests
            // read as a status code.
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Harvests the addresses from a new working folder into the stand-in's documents.</summary>
        static string[] Harvest(params string[] addresses)
        {
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllLines(@"settings\connection.txt", new[] { "# Document database", "127.0.0.1,1433", "documents", "sa", "sa" });
            File.WriteAllLines(@"docLists\marcSql.txt", addresses);
            return Run("MarcSQL", "900a");
        }

        static object[] Document(string url)
        {
            // The server removes [dbo]. before SQLite sees it; null means no row has this URL.
            return StandIn.Row("documents", "select xml, blob from [dbo].[Document] where url = @p0", url);
        }

        [Fact]
        public void WrongArgumentCountGivesTwo()
        {
            Assert.Equal(new[] { "2", "Wrong number of arguments" }, Run("MarcSQL"));
        }

        [Fact]
        public void HarvestInsertsEachAddressWithModsAndFile()
        {
            // Both addresses succeed here, and status 1 is expected.
            Assert.Equal(new[] { "1" }, Harvest("http://library/harvest/a1.pdf", "http://library/harvest/b2.pdf"));

            foreach (var name in new[] { "a1", "b2" })
            {
                var row = Document("http://library/harvest/" + name + ".pdf");
                Assert.Contains(name == "a1" ? "<title>First harvest</title>" : "<title>Second harvest</title>", (string)row[0]);
                Assert.Equal(StandIn.StoredFile(name), row[1]);
            }
        }

        [Fact]
        public void FailedAddressesGiveTheirStatusCodes()
        {
            StandIn.Row("marc", "insert into mobject values (@p0, @p1, 0, @p2)", "c3", "txt", new byte[] { 1 });

            // c3 has a stored file but no record, so no metadata to insert.
            Assert.Equal("3", Harvest("http://library/status/a1.pdf", "http://library/status/c3.txt")[0]);
            // Status 3 still keeps what succeeded: a1 is stored, c3 is not.
            Assert.NotNull(Document("http://library/status/a1.pdf"));
            Assert.Null(Document("http://library/status/c3.txt"));

            // In a new folder, an address matching nothing gives status 2 and a line ending in
            // that address.
            var output = Harvest("http://library/status/zz.pdf");
            Assert.Equal("2", output[0]);
            Assert.EndsWith("| http://library/status/zz.pdf", output[1]);
        }
    }
}
