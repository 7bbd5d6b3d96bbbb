// Stand-in for SQL Server, which can't run here. It listens on 127.0.0.1 and speaks just enough
// TDS 7.4 for System.Data.SqlClient: pre-login (no encryption), login, SQL batches, sp_executesql
// calls with int, string, date, bit and null parameters, result sets, rows affected and errors.
// Each statement runs on a SQLite file through Microsoft.Data.Sqlite, one at a time; the only
// rewrite is INT IDENTITY(1,1) -> INTEGER. No TLS, transactions or stored procedures.
// Usage: SqlServer <database file> [SQL files run when the file is new...]; port: SQLSERVER_PORT (1433).
using Microsoft.Data.Sqlite;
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

namespace SqlServer
{
    public static class Program
    {
        private static readonly byte[] PreLogin = { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 };
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        private static SqliteConnection database;

        static void Main(string[] args)
        {
            int port = int.Parse(Environment.GetEnvironmentVariable("SQLSERVER_PORT") ?? "1433");
            Start(args, port);
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string[] args, int port)
        {
            bool isNew = !File.Exists(args[0]);
            database = new SqliteConnection("Data Source=" + args[0]);
            database.Open();
            foreach (string file in args.Skip(1).Where(x => isNew))
            {
                Execute(new BinaryWriter(Stream.Null), File.ReadAllText(file), new List<(string, object)>());
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Background(() => Serve(client));
                }
            });
        }

        private static void Background(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        MemoryStream request = new MemoryStream();
                        byte[] header = new byte[8];
                        do
                        {
                            stream.ReadExactly(header);
                            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                            stream.ReadExactly(body);
                            request.Write(body);
                        }
                        while ((header[1] & 1) == 0);

                        MemoryStream response = new MemoryStream();
                        Respond(header[0], request.ToArray(), new BinaryWriter(response));
                        Send(stream, response.ToArray());
                    }
                }
                catch (IOException) { }
            }
        }

        private static void Respond(byte type, byte[] request, BinaryWriter writer)
        {
            if (type == 0x12)
            {
                writer.Write(PreLogin);
            }
            else if (type == 0x10)
            {
                Token(writer, 0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0); });
                Token(writer, 0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); Name(w, "SqlServer"); w.Write(16); });
                Done(writer, 0, 0, 0);
            }
            else if (type == 0x06)
            {
                Done(writer, 0x20, 0, 0);
            }
            else
            {
                try
                {
                    BinaryReader reader = new BinaryReader(new MemoryStream(request));
                    reader.ReadBytes(reader.ReadInt32() - 4);
                    if (type == 0x01)
                    {
                        Execute(writer, Encoding.Unicode.GetString(reader.ReadBytes(request.Length)), new List<(string, object)>());
                        return;
                    }

                    ushort procedure = reader.ReadUInt16();
                    reader.ReadBytes(procedure == 0xFFFF ? 4 : procedure * 2 + 2);
                    List<(string, object)> parameters = new List<(string, object)>();
                    while (reader.BaseStream.Position < request.Length)
                    {
                        string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                        reader.ReadByte();
                        parameters.Add((name, ReadValue(reader)));
                    }
                    Execute(writer, (string)parameters[0].Item2, parameters.Skip(2).ToList());
                }
                catch (Exception ex)
                {
                    // On any failure, the output already written for this request is discarded and
                    // a single error with a fixed number and class, carrying only the exception
                    // message, is sent. SQL Server differs: it reports the real error number and
                    // keeps any result sets produced before the error.
                    writer.BaseStream.SetLength(0);
                    Token(writer, 0xAA, w =>
                    {
                        w.Write(50000); w.Write((byte)1); w.Write((byte)16);
                        w.Write((ushort)ex.Message.Length); w.Write(Encoding.Unicode.GetBytes(ex.Message));
                        Name(w, "SqlServer"); Name(w, ""); w.Write(1);
                    });
                    Done(writer, 2, 0, 0);
                }
            }
        }

        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0xE7)
            {
                reader.ReadBytes(7);
                ushort length = reader.ReadUInt16();
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }

            reader.ReadByte();
            byte[] value = reader.ReadBytes(reader.ReadByte());
            if (value.Length == 0) return DBNull.Value;
            if (type == 0x6F) return Epoch.AddDays(BitConverter.ToInt32(value)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(value, 4) / 0.3));
            if (type == 0x68) return value[0] != 0;
            return value.Length == 8 ? BitConverter.ToInt64(value) : BitConverter.ToInt32(value);
        }

        private static void Execute(BinaryWriter writer, string sql, List<(string, object)> parameters)
        {
            lock (database)
            {
                long before = TotalChanges();
                using (SqliteCommand command = database.CreateCommand())
                {
                    command.CommandText = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER", RegexOptions.IgnoreCase);
                    parameters.ForEach(x => command.Parameters.AddWithValue(x.Item1, x.Item2));
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.FieldCount > 0)
                        {
                            byte[] types = Enumerable.Range(0, reader.FieldCount).Select(i => TypeOf(reader.GetDataTypeName(i))).ToArray();
                            writer.Write((byte)0x81);
                            writer.Write((ushort)types.Length);
                            for (int i = 0; i < types.Length; i++)
                            {
                                writer.Write(0);
                                writer.Write((ushort)1);
                                writer.Write(types[i]);
                                if (types[i] == 0xE7) { writer.Write((ushort)8000); writer.Write(Collation); }
                                else writer.Write((byte)(types[i] == 0x26 ? 4 : types[i] == 0x6F ? 8 : 1));
                                Name(writer, reader.GetName(i));
                            }

                            long rows = 0;
                            for (; reader.Read(); rows++)
                            {
                                writer.Write((byte)0xD1);
                                for (int i = 0; i < types.Length; i++)
                                {
                                    WriteValue(writer, types[i], reader.GetValue(i));
                                }
                            }
                            Done(writer, 0x11, 0xC1, rows);
                            if (!reader.NextResult()) break;
                        }
                    }
                }
                Done(writer, 0x10, 0, TotalChanges() - before);
            }
        }

        /// <summary>
        /// Each column's type is guessed by substring from its SQLite declared type name, with text
        /// as the fallback. Every integer is sent as four bytes, so a value beyond the int range
        /// throws. SQL Server differs: it reports each column's real type and size.
        /// </summary>
        private static byte TypeOf(string declared)
        {
            declared = declared.ToUpperInvariant();
            return (byte)(declared.Contains("INT") ? 0x26 : declared.Contains("DATE") ? 0x6F : declared.Contains("BIT") ? 0x68 : 0xE7);
        }

        private static void WriteValue(BinaryWriter writer, byte type, object value)
        {
            if (value is DBNull)
            {
                if (type == 0xE7) writer.Write((ushort)0xFFFF);
                else writer.Write((byte)0);
            }
            else if (type == 0x26)
            {
                writer.Write((byte)4); writer.Write(Convert.ToInt32(value));
            }
            else if (type == 0x68)
            {
                writer.Write((byte)1); writer.Write(Convert.ToBoolean(value));
            }
            else if (type == 0x6F)
            {
                DateTime date = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                writer.Write((byte)8); writer.Write((date.Date - Epoch).Days); writer.Write((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
            }
            else
            {
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                writer.Write((ushort)text.Length); writer.Write(text);
            }
        }

        private static long TotalChanges()
        {
            using (SqliteCommand command = database.CreateCommand())
            {
                command.CommandText = "SELECT total_changes()";
                return (long)command.ExecuteScalar();
            }
        }

        private static void Token(BinaryWriter writer, byte token, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body));
            writer.Write(token);
            writer.Write((ushort)body.Length);
            writer.Write(body.ToArray());
        }

        private static void Name(BinaryWriter writer, string name)
        {
            writer.Write((byte)name.Length);
            writer.Write(Encoding.Unicode.GetBytes(name));
        }

        private static void Done(BinaryWriter writer, ushort status, ushort command, long rows)
        {
            writer.Write((byte)0xFD); writer.Write(status); writer.Write(command); writer.Write(rows);
        }

        private static void Send(NetworkStream stream, byte[] data)
        {
            for (int offset = 0, packet = 1; ; offset += 4088, packet++)
            {
                int length = Math.Min(4088, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packet, 0 });
                stream.Write(data, offset, length);
                if (last) break;
            }
        }
    }
}
