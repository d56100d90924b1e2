/*
 * Harvests documents listed one URI per line in a text file into a Document table. Connection
 * details for the insert come from a settings file, while the metadata repository and file source
 * read configuration connection strings selected by the first argument. For each URI it loads the
 * MARC record converted to XML, copies the matching stored file to a temporary file, and inserts
 * URI, XML and file bytes as one row. The first console line is a result code: 1 once every listed
 * URI is inserted, 2 for bad arguments or a failure while reading settings, the list or the source
 * data, and 3 for a failed insert.
 */
using System;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Xml.Linq;
using LibraryDB;
using Solverel.Vivaldi.Library;
using System.IO;

namespace MarcSqlHarvester
{
    class Program
    {
        private const string path = @"docLists\marcSql.txt";
        private const string settingsPath = @"settings\connection.txt";
        private const string connStringFormat = "Data Source={0};Initial Catalog={1};User ID={2};Password={3}";
        static void Main(string[] args){
            // Expects exactly two arguments: a configuration connection-string name and the name
            // of the field that holds file names, which is passed to the metadata repository as
            // its file name field.
            if (args.Count() != 2)
            {
                Console.Out.WriteLine("2");
                Console.Out.WriteLine("Wrong number of arguments");
                return;
            }

            var configName = args[0];
            var fileNameField = args[1];
            string line = null;
            XElement metadata = null;
            var uriTransform = new MarcSQLUriTransform();
            var metaRepository = new MarcSQLMetadataRepository(uriTransform);
            metaRepository.ConnectionStringName = configName;
            metaRepository.FileNameField = fileNameField;
            string connString = null;
            try
            {
                using(var settingsReader = new StreamReader(settingsPath))
                {
                    var hasNext = true;
                    string current = null;
                    // Lines starting with # are skipped; the first other line is the data source,
                    // and the next three lines, read without skipping, are catalog, user ID and
                    // password.
                    while (hasNext) {
                        current = settingsReader.ReadLine();
                        if(!current.StartsWith("#")){
                            hasNext = false;
                        }
                    }
                    var dataSource = current;
                    var initCat = settingsReader.ReadLine();
                    var userId = settingsReader.ReadLine();
                    var password = settingsReader.ReadLine();

                    connString = string.Format(connStringFormat,
                                                    dataSource,
                                                    initCat,
                                                    userId,
                                                    password);
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("2");
                Console.Out.WriteLine(e.Message);
                return;
            }

            SqlConnection connection = new SqlConnection(connString);
            try
            {
                using (var sr = new StreamReader(path))
                {
                    while (!sr.EndOfStream)
                    {
                        line = sr.ReadLine();
                        metadata = metaRepository.GetByUrl(new Uri(line));

                        var factory = new MarcSQLFileSourceFactory(uriTransform);
                        factory.ConnectionStringName = configName;
                        // The stored file is matched by that same name plus the URI's extension
                        // without its dot, pdf in the example.
                        factory.FileExtension = uriTransform.GetExtension(new Uri(line));
                        // Every line reuses marctmpfile in the working directory; SaveFile
                        // recreates it, so it holds only the current document when its bytes are
                        // read back below.
                        var filein = new FileInfo("marctmpfile");
                        var source = factory.GetFileSource(new Uri(line));
                        // Index 0 is the first name matching the template in ascending name order.
                        source.SaveFile(0, filein);

                        try
                        {
                            // The connection is opened and closed around each insert, so it is
                            // closed again before the next line opens it.
                            connection.Open();
                            using (var cmd = new SqlCommand("INSERT INTO [dbo].[Document]([protocol_id],[url],[xml],[blob]) "
                                                                 + " VALUES(4,@url,@xml,@blob)", connection))
                            {
                                cmd.Parameters.Add("@url", SqlDbType.NVarChar).Value = line;
                                cmd.Parameters.Add("@xml", SqlDbType.NVarChar).Value = metadata.ToString();
                                cmd.Parameters.Add("@blob", SqlDbType.VarBinary).Value = File.ReadAllBytes("marctmpfile");
                                cmd.ExecuteNonQuery();
                            }
                            connection.Close();
                        }
                        catch (Exception e)
                        {
                            // An insert failure ends the run with code 3; rows inserted for
                            // earlier lines stay in the table.
                            Console.Out.WriteLine("3");
                            Console.Out.WriteLine(e.Message);
                            return;
                        }

                    }
                }

            }
            catch (Exception e)
            {
                Console.Out.WriteLine("2");
                // line still holds the last URI read, identifying which entry failed.
                Console.Out.WriteLine(e.Message + " | " + line);
                return;
            }
            Console.Out.WriteLine("1");
        }
    }
}
