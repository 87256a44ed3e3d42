// Stand-in for SQL Server: speaks SQL Server's wire protocol (TDS) on 127.0.0.1:1433 to System.Data.SqlClient
// and runs each SQL batch on SQLite, rewriting only the T-SQL that SQLite lacks and that the program or
// its schema sends. SQL batches, and sp_executesql with NVARCHAR values as SqlClient sends a command with
// parameters; no other RPC, no TLS, no MARS.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace GlApiIntegration.Stubs
{
    public class SqlServerStandIn
    {
        private readonly string _databaseFile;

        /// <summary>
        /// T-SQL that SQLite lacks, rewritten in the code between string literals.
        /// </summary>
        private static readonly (string Pattern, string Replacement)[] Rewrites =
        {
            (@"\[dbo\]\.", ""),
            (@"(?<!\w)N$", ""), // N'...' literals: SQLite text is Unicode already
            (@"\bsys\.tables\b", "(SELECT name FROM sqlite_master WHERE type='table')"),
            (@"\(max\)", ""),
            (@"\bON\s+\[PRIMARY\]", ""),
            (@"(?m)^(\s*DELETE\s+)(?!FROM\b)", "$1FROM "),
        };

        public SqlServerStandIn(string databaseFile)
        {
            _databaseFile = databaseFile;
        }

        public void RunScript(string path)
        {
            using SqliteConnection db = Open();
            RunBatch(db, File.ReadAllText(path), new BinaryWriter(Stream.Null), new());
        }

        public void Start()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private SqliteConnection Open()
        {
            SqliteConnection db = new SqliteConnection("Data Source=" + _databaseFile);
            db.Open();
            return db;
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (SqliteConnection db = Open())
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        (byte type, byte[] message) = ReadMessage(stream);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply);
                        if (type == 0x12)
                            // PRELOGIN: ENCRYPTION 0x02 (not supported) and MARS 0x00, so the client
                            // stays on plain TDS.
                            w.Write(new byte[] { 0x01, 0, 11, 0, 1, 0x04, 0, 12, 0, 1, 0xFF, 0x02, 0x00 });
                        else if (type == 0x10)
                            LoginAck(w);
                        else if (type == 0x01 || type == 0x03)
                        {
                            int headers = BitConverter.ToInt32(message, 0);
                            try
                            {
                                if (type == 0x01)
                                    RunBatch(db, Encoding.Unicode.GetString(message, headers, message.Length - headers), w, new());
                                else
                                    ExecuteSql(db, new BinaryReader(new MemoryStream(message, headers, message.Length - headers)), w);
                            }
                            catch (SqliteException e)
                            {
                                Error(w, e.Message);
                            }
                        }
                        else
                            Error(w, "The SQL Server stand-in serves SQL batches only.");
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        private static (byte Type, byte[] Data) ReadMessage(Stream stream)
        {
            MemoryStream data = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                data.Write(body);
            } while ((header[1] & 0x01) == 0);
            return (header[0], data.ToArray());
        }

        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(4096 - 8, data.Length - offset);
                byte status = (byte)(offset + size == data.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 });
                stream.Write(data, offset, size);
                offset += size;
            } while (offset < data.Length);
        }

        private static void LoginAck(BinaryWriter w)
        {
            const string server = "SQLite stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * server.Length));
            w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            ByteLengthText(w, server);
            w.Write(new byte[] { 1, 0, 0, 0 });
            // ENVCHANGE of the SQL collation (type 7, 5 bytes new, none old), which SqlClient writes
            // into each NVARCHAR parameter it sends.
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            Done(w, 0x00, 0);
        }

        private static void Error(BinaryWriter w, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * message.Length));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write((byte)0); // server name
            w.Write((byte)0); // procedure name
            w.Write(1); // line number
            Done(w, 0x02, 0);
        }

        private static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void ByteLengthText(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// An RPC of sp_executesql (procedure id 10): the statement, the parameter declarations, then each
        /// parameter as name, status and NVARCHAR type info (maximum length, collation) and value.
        /// </summary>
        private static void ExecuteSql(SqliteConnection db, BinaryReader r, BinaryWriter w)
        {
            r.ReadBytes(6); // 0xFFFF, procedure id, option flags
            List<(string Name, object Value)> values = new List<(string, object)>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadBytes(9); // status, type, maximum length, collation
                ushort length = r.ReadUInt16();
                values.Add((name, length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length))));
            }
            RunBatch(db, (string)values[0].Value, w, values.Skip(2).ToList());
        }

        /// <summary>
        /// Runs each statement of the batch with the given parameters; IF NOT EXISTS(query) runs the
        /// BEGIN ... END block after it only when the query finds no row. Throws SqliteException at the
        /// first failing statement.
        /// </summary>
        private static void RunBatch(SqliteConnection db, string sql, BinaryWriter w, List<(string Name, object Value)> parameters)
        {
            bool skip = false;
            foreach (string statement in Statements(sql))
            {
                using SqliteCommand command = db.CreateCommand();
                foreach ((string name, object value) in parameters)
                    command.Parameters.AddWithValue(name, value);
                Match ifNotExists = Regex.Match(statement, @"^IF\s+NOT\s+EXISTS\s*\((.*)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (ifNotExists.Success)
                {
                    command.CommandText = ifNotExists.Groups[1].Value;
                    using SqliteDataReader found = command.ExecuteReader();
                    skip = found.Read();
                }
                else if (statement.Equals("END", StringComparison.OrdinalIgnoreCase))
                    skip = false;
                else if (!skip && !statement.Equals("BEGIN", StringComparison.OrdinalIgnoreCase))
                {
                    command.CommandText = statement;
                    using SqliteDataReader reader = command.ExecuteReader();
                    long count = reader.FieldCount > 0 ? Rows(reader, w) : reader.RecordsAffected;
                    Done(w, 0x11, Math.Max(count, 0)); // DONE_COUNT, DONE_MORE
                }
            }
            Done(w, 0x00, 0);
        }

        /// <summary>
        /// Splits a batch at line breaks and semicolons outside literals and parentheses, rewriting the code
        /// between the literals.
        /// </summary>
        private static IEnumerable<string> Statements(string sql)
        {
            StringBuilder statement = new StringBuilder();
            string Take()
            {
                string text = statement.ToString().Trim();
                statement.Clear();
                return text;
            }

            int depth = 0;
            string[] parts = Regex.Split(sql, "('(?:[^']|'')*')"); // code, literal, code, literal, ...
            for (int p = 0; p < parts.Length; p++)
            {
                if (p % 2 == 1)
                {
                    statement.Append(parts[p]);
                    continue;
                }
                string code = parts[p];
                foreach ((string pattern, string replacement) in Rewrites)
                    code = Regex.Replace(code, pattern, replacement, RegexOptions.IgnoreCase);
                foreach (char c in code)
                {
                    depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                    if (depth == 0 && (c == '\n' || c == ';'))
                    {
                        if (Take() is { Length: > 0 } text)
                            yield return text;
                    }
                    else
                        statement.Append(c);
                }
            }
            if (Take() is { Length: > 0 } last)
                yield return last;
        }

        /// <summary>
        /// Sends a result set; each column is INTN when all its values are integers, FLTN when they are
        /// numbers, else NVARCHAR. Returns the row count.
        /// </summary>
        private static long Rows(SqliteDataReader reader, BinaryWriter w)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            byte[] types = new byte[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < types.Length; i++)
            {
                types[i] = rows.All(r => r[i] is long || r[i] is DBNull) ? (byte)0x26
                    : rows.All(r => r[i] is long || r[i] is double || r[i] is DBNull) ? (byte)0x6D : (byte)0xE7;
                w.Write(0); // user type
                w.Write((ushort)0x0001); // nullable
                w.Write(types[i]);
                if (types[i] == 0xE7)
                    w.Write(new byte[] { 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }); // 8000 bytes, collation
                else
                    w.Write((byte)8);
                string name = reader.GetName(i);
                ByteLengthText(w, name.Length > 255 ? name[..255] : name);
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (types[i] == 0xE7 && row[i] is DBNull)
                        w.Write((ushort)0xFFFF);
                    else if (types[i] == 0xE7)
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                    else if (row[i] is DBNull)
                        w.Write((byte)0);
                    else
                    {
                        w.Write((byte)8);
                        if (types[i] == 0x26)
                            w.Write((long)row[i]);
                        else
                            w.Write(Convert.ToDouble(row[i]));
                    }
                }
            }
            return rows.Count;
        }
    }
}
