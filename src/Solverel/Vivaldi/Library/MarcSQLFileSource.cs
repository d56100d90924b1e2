/*
 * Serves the files stored in the mobject table whose names match a LIKE template and whose typ
 * equals one extension. The list of matching names and times is queried once, on first use by
 * FilesCount, FileName or ModificationTime, and kept for the instance's lifetime; indexes refer to
 * that list in ascending name order. SaveFile looks up the name at an index, then runs a second
 * query on its own connection and streams the item column of the first matching row into a file.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Solverel.Vivaldi.Domain;

namespace Solverel.Vivaldi.Library
{
    public class MarcSQLFileSource : IFileSource
    {
        public MarcSQLFileSource(string connectionString, string fileNameTemplate, string fileExtension)
        {
            this.connectionString = connectionString;
            this.fileNameTemplate = fileNameTemplate;
            this.fileExtension = fileExtension;
        }

        public int FilesCount
        {
            get { return MObjects.Count(); }
        }

        public string FileName(int index)
        {
            return MObjects.ElementAt(index).FileName;
        }

        public DateTimeOffset? ModificationTime(int index)
        {
            // The nullable DateTime read by the list query converts implicitly to DateTimeOffset.
            return MObjects.ElementAt(index).DateTimeOffset;
        }

        public void SaveFile(int index, FileInfo fileInfo)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandTimeout = 600;
                    // FileName(index) may run the list query first; an index outside the list
                    // throws from ElementAt before the file query runs.
                    command.Parameters.AddWithValue("name", FileName(index));
                    command.Parameters.AddWithValue("extension", fileExtension);
                    command.CommandText = FileQuery;

                    // SequentialAccess lets GetBytes read the column in chunks instead of loading
                    // it whole; SingleRow reads only the first matching row.
                    using (var reader = command.ExecuteReader(
                        CommandBehavior.SingleRow | 
                        CommandBehavior.SequentialAccess))
                    {
                        if (!reader.Read())
                        {
                            // Thrown when no mobject row has that name and type; the target file
                            // is not created in that case.
                            throw new DocumentNotExistException();
                        }

                        using (var fileStream = fileInfo.Open(
                            FileMode.Create, FileAccess.Write))
                        {
                            var bufferSize = 100;
                            var buffer = new byte[bufferSize];
                            var filePosition = 0L;

                            // Reads 100 bytes at a time from the advancing offset and stops at the
                            // first short read: a 250-byte item gives reads of 100, 100 and 50,
                            // while a 200-byte item ends with a read of 0 that writes nothing.
                            while (true)
                            {
                                var byteCount = (int)reader.GetBytes(
                                    0,
                                    filePosition,
                                    buffer,
                                    0,
                                    bufferSize);
                                fileStream.Write(buffer, 0, byteCount);
                                fileStream.Flush();

                                if (byteCount < bufferSize) break;
                                filePosition += bufferSize;
                            }
                        }
                    }
                }
            }
        }

        private IEnumerable<MObject> MObjects
        {
            get
            {
                // Loaded lazily and cached, so later calls reuse the same list and rows added
                // afterwards are not seen by this instance.
                if (mObjects == null) RequestAllMObjects();
                return mObjects;
            }
        }

        private void RequestAllMObjects()
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandTimeout = 600;
                    command.Parameters.AddWithValue("nameTemplate", fileNameTemplate);
                    command.Parameters.AddWithValue("extension", fileExtension);
                    command.CommandText = MObjectsQuery;

                    var reader = command.ExecuteReader();

                    var list = new List<MObject>();
                    while (reader.Read())
                    {
                        // Columns are read by position: the name first, then the cast crdate
                        // value.
                        list.Add(new MObject
                        {
                            FileName = (string) reader[0],
                            DateTimeOffset = (DateTime?) reader[1],
                        });
                    }
                    mObjects = list;
                }
            }
        }

        /// <summary>
        /// One entry of the name list: the stored name and its time.
        /// </summary>
        private struct MObject
        {
            public string FileName;
            public DateTimeOffset? DateTimeOffset;
        }

        private const string FileQuery =
            "select item from mobject " +
            "where name = @name and typ = @extension " +
                "order by name asc";

        private const string MObjectsQuery =
            "select name, cast(crdate+2 as datetime) from mobject " + 
            "where name like @nameTemplate and typ = @extension " +
                "order by name asc";

        private readonly string connectionString;
        private readonly string fileNameTemplate;
        private readonly string fileExtension;
        private IEnumerable<MObject> mObjects;
    }
}
