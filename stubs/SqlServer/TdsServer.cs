// Stand-in for SQL Server, which can't be had here: it serves System.Data.SqlClient over TCP the part
// of TDS 7.4 that the harvester's calls use, without TLS or sign-in, and hands their SQL to SQLite.
// Each database is the SQLite file <folder>/<database>.db, made from <database>.sql when it is missing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class TdsServer
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            Start(port, args.Length > 1 ? args[1] : ".");
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on 127.0.0.1 and serves each connection on a background thread.</summary>
        public static void Start(int port, string folder)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Background(() => new TdsServer(folder).Serve(client));
                }
            });
        }

        static void Background(ThreadStart run)
        {
            new Thread(run) { IsBackground = true }.Start();
        }

        TdsServer(string folder)
        {
            this.folder = folder;
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var data = Read(out var type);
                        // Message types other than these four, such as an attention, are read and
                        // dropped with no reply in this stub, unlike SQL Server, which answers an
                        // attention with a done token.
                        if (type == PreLogin) Send(PreLoginAnswer);
                        else if (type == Login7) Login(data);
                        else if (type == SqlBatch) Send(Execute(Text(data, Headers(data)), new SqliteParameter[0], false));
                        else if (type == Rpc) Call(data);
                    }
                }
                catch (Exception e)
                {
                    if (!(e is IOException)) Console.Error.WriteLine(e);
                }
                finally
                {
                    database?.Dispose();
                }
            }
        }

        /// <summary>Reads one message, joining its packets up to the one marked end of message.</summary>
        byte[] Read(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        /// <summary>Sends a reply as tabular result packets no longer than the negotiated size.</summary>
        void Send(byte[] data)
        {
            var offset = 0;
            for (byte id = 1; ; id++)
            {
                var length = Math.Min(packetSize - 8, data.Length - offset);
                var last = offset + length == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0 });
                stream.Write(data, offset, length);
                offset += length;
                if (last) return;
            }
        }

        /// <summary>Opens the login's database and acknowledges the login with the requested packet size.</summary>
        void Login(byte[] data)
        {
            // Only the database name and packet size are read from the login; user name and
            // password are never checked here, unlike SQL Server, which rejects a wrong login.
            var name = Text(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70));
            var requested = BitConverter.ToInt32(data, 8);
            var path = Path.Combine(folder, name + ".db");
            var script = Path.Combine(folder, name + ".sql");
            lock (typeof(TdsServer))
            {
                var exists = File.Exists(path);
                // A database that does not exist becomes a new SQLite file, filled from its script
                // if there is one, where SQL Server would refuse the login.
                database = new SqliteConnection("Data Source=" + path);
                database.Open();
                if (!exists && File.Exists(script))
                {
                    using (var command = new SqliteCommand(File.ReadAllText(script), database))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            var reply = new Writer();
            reply.Token(0xE3, t => { t.Write((byte)1); t.BVarChar(name); t.BVarChar(""); });
            reply.Token(0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
            reply.Token(0xAD, t =>
            {
                t.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                t.BVarChar("SQL Server stand-in");
                t.Write(new byte[] { 16, 0, 0, 0 });
            });
            reply.Token(0xE3, t => { t.Write((byte)4); t.BVarChar(requested.ToString()); t.BVarChar(packetSize.ToString()); });
            reply.Done(0xFD, 0, 0);
            Send(reply.Bytes());
            packetSize = requested;
        }

        /// <summary>Runs an sp_executesql call: its statement, then its parameters bound by name.</summary>
        void Call(byte[] data)
        {
            var position = Headers(data);
            var nameLength = BitConverter.ToUInt16(data, position);
            // The procedure name or id is skipped and every call runs as sp_executesql: value 0 is
            // the statement and values from 2 on are bound, unlike SQL Server, which runs the
            // procedure named.
            position += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            var values = new List<SqliteParameter>();
            while (position < data.Length)
            {
                var name = Text(data, position + 1, data[position]);
                position += 1 + data[position] * 2 + 1;
                values.Add(new SqliteParameter(name.StartsWith("@") ? name : "@" + name, ReadValue(data, ref position) ?? DBNull.Value));
            }
            Send(Execute((string)values[0].Value, values.Skip(2), true));
        }

        /// <summary>Reads one parameter's type and value: nvarchar, ntext, varbinary or int, each maybe null.</summary>
        static object ReadValue(byte[] data, ref int position)
        {
            var type = data[position++];
            if (type == IntN)
            {
                var length = data[position + 1];
                position += 2 + length;
                return length == 0 ? null : length == 8 ? BitConverter.ToInt64(data, position - 8) : (object)BitConverter.ToInt32(data, position - 4);
            }
            byte[] bytes;
            if (type == NText)
            {
                position += 4 + 5;
                var length = BitConverter.ToInt32(data, position);
                position += 4;
                bytes = length < 0 ? null : data.AsSpan(position, length).ToArray();
                position += Math.Max(length, 0);
            }
            else
            {
                var maxLength = BitConverter.ToUInt16(data, position);
                position += 2 + (type == NVarChar ? 5 : 0);
                if (maxLength == 0xFFFF)
                {
                    var isNull = BitConverter.ToUInt64(data, position) == ulong.MaxValue;
                    position += 8;
                    bytes = null;
                    if (!isNull)
                    {
                        // Chunks, each led by its length, up to one of length 0.
                        var chunks = new MemoryStream();
                        for (int chunk; (chunk = BitConverter.ToInt32(data, position)) > 0; position += chunk)
                        {
                            position += 4;
                            chunks.Write(data, position, chunk);
                        }
                        position += 4;
                        bytes = chunks.ToArray();
                    }
                }
                else
                {
                    var length = BitConverter.ToUInt16(data, position);
                    position += 2;
                    bytes = length == 0xFFFF ? null : data.AsSpan(position, length).ToArray();
                    position += length == 0xFFFF ? 0 : length;
                }
            }
            return bytes == null || type == VarBinary ? bytes : (object)Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// Runs SQL in SQLite and answers with each result set and its row count, or with SQLite's
        /// error. [dbo].[Document] is the login database's table, and a cast(... as datetime)
        /// column is a datetime counting days from 1900-01-01.
        /// </summary>
        byte[] Execute(string sql, IEnumerable<SqliteParameter> parameters, bool rpc)
        {
            var reply = new Writer();
            var done = (byte)(rpc ? 0xFF : 0xFD);
            var more = rpc ? DoneMore : 0;
            try
            {
                // The SQL goes to SQLite with only [dbo]. removed, so only syntax SQLite accepts
                // runs, unlike SQL Server, which runs T-SQL.
                using (var command = new SqliteCommand(Regex.Replace(sql, @"\[dbo\]\.", "", RegexOptions.IgnoreCase), database))
                {
                    command.Parameters.AddRange(parameters);
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0) WriteResult(reply, reader, done);
                        } while (reader.NextResult());
                        reply.Done(done, more | (reader.RecordsAffected < 0 ? 0 : DoneCount), Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (SqliteException e)
            {
                reply.Token(0xAA, t =>
                {
                    // Every SQLite error is sent as number 50000, state 1, severity 16, unlike SQL
                    // Server, which sends each error's own number.
                    t.Write(50000);
                    t.Write(new byte[] { 1, 16 });
                    t.Write((ushort)e.Message.Length);
                    t.Write(Encoding.Unicode.GetBytes(e.Message));
                    t.BVarChar("stand-in");
                    t.BVarChar("");
                    t.Write(1);
                });
                reply.Done(done, more | DoneError, 0);
            }
            if (rpc)
            {
                reply.Write((byte)0x79);
                reply.Write(0);
                reply.Done(0xFE, 0, 0);
            }
            return reply.Bytes();
        }

        /// <summary>Writes the columns, typed from their first non-null value, then the rows.</summary>
        static void WriteResult(Writer reply, SqliteDataReader reader, byte done)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var types = Enumerable.Range(0, reader.FieldCount).Select(i =>
            {
                var value = rows.Select(r => r[i]).FirstOrDefault(v => v != DBNull.Value);
                // Column types come from the first non-null value, with datetime only for a
                // cast(... as datetime) name, so an all-null column is nvarchar here, unlike SQL
                // Server, which sends declared types.
                return Regex.IsMatch(reader.GetName(i), @"^cast\(.*\sas\s+datetime\s*\)$", RegexOptions.IgnoreCase) ? DateTimeN
                    : value is long ? IntN : value is double ? FloatN : value is byte[] ? VarBinary : NVarChar;
            }).ToArray();
            reply.Write((byte)0x81);
            reply.Write((ushort)types.Length);
            for (var i = 0; i < types.Length; i++)
            {
                reply.Write(0);
                reply.Write((ushort)1);
                reply.Write(types[i]);
                if (types[i] == NVarChar || types[i] == VarBinary) reply.Write((ushort)0xFFFF);
                else reply.Write((byte)8);
                if (types[i] == NVarChar) reply.Write(Collation);
                var name = reader.GetName(i);
                reply.BVarChar(name.Substring(0, Math.Min(name.Length, 128)));
            }
            foreach (var row in rows)
            {
                reply.Write((byte)0xD1);
                for (var i = 0; i < types.Length; i++)
                {
                    var value = row[i];
                    if (types[i] == NVarChar || types[i] == VarBinary)
                    {
                        if (value == DBNull.Value)
                        {
                            reply.Write(ulong.MaxValue);
                            continue;
                        }
                        var bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        reply.Write((ulong)bytes.Length);
                        if (bytes.Length > 0) reply.Write(bytes.Length);
                        reply.Write(bytes);
                        reply.Write(0);
                    }
                    else if (value == DBNull.Value) reply.Write((byte)0);
                    else
                    {
                        reply.Write((byte)8);
                        if (types[i] == IntN) reply.Write(Convert.ToInt64(value));
                        else if (types[i] == FloatN) reply.Write(Convert.ToDouble(value));
                        else
                        {
                            // Days, then three-hundredths of a second.
                            var ticks = (long)Math.Round(Convert.ToDouble(value) * 25920000);
                            var days = (long)Math.Floor(ticks / 25920000.0);
                            reply.Write((int)days);
                            reply.Write((int)(ticks - days * 25920000));
                        }
                    }
                }
            }
            reply.Done(done, DoneMore | DoneCount, rows.Count);
        }

        /// <summary>Skips ALL_HEADERS, which starts with its own total length.</summary>
        static int Headers(byte[] data)
        {
            return BitConverter.ToInt32(data, 0);
        }

        static string Text(byte[] data, int offset, int length = -1)
        {
            return Encoding.Unicode.GetString(data, offset, length < 0 ? data.Length - offset : length * 2);
        }

        class Writer : BinaryWriter
        {
            public Writer() : base(new MemoryStream()) { }

            public byte[] Bytes() => ((MemoryStream)BaseStream).ToArray();

            public void BVarChar(string text)
            {
                Write((byte)text.Length);
                Write(Encoding.Unicode.GetBytes(text));
            }

            /// <summary>Writes a token whose body is led by its length.</summary>
            public void Token(byte type, Action<Writer> body)
            {
                var content = new Writer();
                body(content);
                Write(type);
                Write((ushort)content.BaseStream.Length);
                Write(content.Bytes());
            }

            public void Done(byte type, int status, long count)
            {
                Write(type);
                Write((ushort)status);
                Write((ushort)0);
                Write(count);
            }
        }

        const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03;
        const byte IntN = 0x26, FloatN = 0x6D, DateTimeN = 0x6F, NVarChar = 0xE7, VarBinary = 0xA5, NText = 0x63;
        const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;

        // VERSION 16.0 and ENCRYPTION not supported, then the terminator.
        static readonly byte[] PreLoginAnswer = { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 };
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly string folder;
        NetworkStream stream;
        SqliteConnection database;
        int packetSize = 4096;
    }
}
