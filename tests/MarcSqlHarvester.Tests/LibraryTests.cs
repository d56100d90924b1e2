/*
 * Runs the library classes against the TDS server on port 1433, using its marc database. StandIn's
 * static constructor starts that server once per test run, and each test class touches it through
 * Start in its own constructor. Row opens a new SqlClient connection per call, binding values as
 * @p0, @p1 and so on. Parallel test runs are off for the whole assembly, and all classes share one
 * server and its databases.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Linq;
using LibraryDB;
using Solverel.Vivaldi.Domain;
using Solverel.Vivaldi.Library;
using SqlServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarcSqlHarvester.Tests
{
    /// <summary>Starts the SQL Server stand-in once, on App.config's port, with new databases.</summary>
    static class StandIn
    {
        /// <summary>
        /// Runs once, on first use of StandIn; with the old .db files gone, the server rebuilds
        /// each database from its .sql script when a login first names it, so each run starts from
        /// the scripts' rows.
        /// </summary>
        static StandIn()
        {
            var data = Path.Combine(AppContext.BaseDirectory, "data");
            foreach (var database in Directory.GetFiles(data, "*.db")) File.Delete(database);
            // Returns once the listener is started, so connections opened right after are queued,
            // not refused.
            TdsServer.Start(1433, data);
        }

        /// <summary>Makes sure the stand-in runs; the static constructor does the work once.</summary>
        public static void Start()
        {
        }

        /// <summary>Runs SQL with the values as @p0, @p1, ... and gives its first row, if any.</summary>
        public static object[] Row(string database, string sql, params object[] values)
        {
            // The server never checks the user name or password given here.
            using (var connection = new SqlConnection("Data Source=127.0.0.1,1433;User ID=sa;Password=sa;Initial Catalog=" + database))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                using (var reader = command.ExecuteReader())
                {
                    // No row gives null, so StoredFile would then throw on indexing it.
                    if (!reader.Read()) return null;
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    return row;
                }
            }
        }

        public static byte[] StoredFile(string name)
        {
            return (byte[])Row("marc", "select item from mobject where name = @p0", name)[0];
        }
    }

    public class LibraryTests
    {
        static readonly XNamespace Mods = "http://www.loc.gov/mods/v3";

        public LibraryTests()
        {
            StandIn.Start();
        }

        [Fact]
        public void MetadataRepositoryGivesModsOfTheOneMatchingRecord()
        {
            var repository = new MarcSQLMetadataRepository(new MarcSQLUriTransform());

            var mods = repository.GetByUrl(new Uri("http://library/docs/a1.pdf"));
            Assert.Equal("First harvest", mods.Element(Mods + "titleInfo").Element(Mods + "title").Value);
            Assert.Null(repository.GetByUrl(new Uri("http://library/docs/zz.pdf")));
            // % matches both index terms, so two records.
            Assert.Null(repository.GetByUrl(new Uri("http://library/docs/%25.pdf")));
        }

        [Fact]
        public void FileSourceListsAndSavesMatchingFiles()
        {
            var source = new MarcSQLFileSourceFactory(new MarcSQLUriTransform())
                .GetFileSource(new Uri("http://library/docs/%25.pdf"));
            var file = new FileInfo(Path.GetTempFileName());

            Assert.Equal(2, source.FilesCount);
            Assert.Equal(new[] { "a1", "b2" }, new[] { source.FileName(0), source.FileName(1) });
            // The server sends datetimes as days since 1900-01-01 plus 1/300-second units, so
            // whole-day values must come back unchanged; DateTime drops the offset before
            // comparing.
            Assert.Equal(new DateTime(1900, 1, 1).AddDays(40002), source.ModificationTime(0).Value.DateTime);
            Assert.Equal(new DateTime(1900, 1, 1).AddDays(42002), source.ModificationTime(1).Value.DateTime);
            // Both saves write the same temp file, so each check sees only the latest file's
            // bytes.
            source.SaveFile(0, file);
            Assert.Equal(StandIn.StoredFile("a1"), File.ReadAllBytes(file.FullName));
            source.SaveFile(1, file);
            Assert.Equal(StandIn.StoredFile("b2"), File.ReadAllBytes(file.FullName));
        }

        [Fact]
        public void FileSourceThrowsWhenTheListedRowIsGone()
        {
            StandIn.Row("marc", "insert into mobject values (@p0, @p1, 0, @p2)", "d4", "tmp", new byte[] { 1 });
            var factory = new MarcSQLFileSourceFactory(new MarcSQLUriTransform()) { FileExtension = "tmp" };
            var source = factory.GetFileSource(new Uri("http://library/docs/d4.tmp"));
            // A fresh name that is never created, unlike GetTempFileName, so File.Exists below
            // shows SaveFile left no file behind.
            var file = new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

            Assert.Equal(1, source.FilesCount);
            // Deleted after FilesCount has listed it, so SaveFile meets a listed row that is gone.
            StandIn.Row("marc", "delete from mobject where name = @p0", "d4");
            Assert.Throws<DocumentNotExistException>(() => source.SaveFile(0, file));
            Assert.False(File.Exists(file.FullName));
        }
    }
}
