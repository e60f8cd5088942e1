// Stand-in for Microsoft SQL Server, for the tests and the example only: SQL Server cannot be had
// on these machines. It speaks the part of TDS 7.4 that System.Data.SqlClient needs (pre-login
// without encryption, SQL login, SQL batches, sp_executesql calls, transactions) and runs every
// statement in SQLite: each database named at login is one SQLite file in the data folder.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1 and serves each client connection on a thread of its own.
    /// </summary>
    public class TdsServer
    {
        private readonly TcpListener listener;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Starts listening at once; port 0 takes a free port.
        /// </summary>
        public TdsServer(int port, string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Background(() => new TdsSession(client, dataFolder).Run());
                }
            });
        }

        private static void Background(ThreadStart start) => new Thread(start) { IsBackground = true }.Start();

        /// <summary>
        /// dotnet run --project stubs/SqlServer -- PORT DATA_FOLDER
        /// </summary>
        public static void Main(string[] args)
        {
            var server = new TdsServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port + ", data in " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// T-SQL forms that the library and EF6 send and SQLite lacks, with SQLite's own for each.
        /// </summary>
        private static readonly string[,] Rewrites =
        {
            { @"@@ROWCOUNT", "changes()" },
            { @"\[dbo\]\.", "" },
            // The identity of the batch's insert, or NULL when its table has no identity column.
            { @"^(INSERT (?:INTO )?\[?(\w+)\]?[\s\S]*?)scope_identity\(\)", "$1(SELECT last_insert_rowid() FROM pragma_table_info('$2') WHERE pk = 1 AND type LIKE 'integer')" },
            { @"(?<![\w'])N'", "'" },
            { @"\b0x([0-9A-F]+)", "X'$1'" },
            { @"\(max\)", "" },
            { @"\S+ NOT NULL IDENTITY", "INTEGER NOT NULL" },
            { @"^INSERT (?!INTO)", "INSERT INTO " },
            { @"^DELETE (?!FROM)", "DELETE FROM " },
            // A batch may hold several statements, each on new lines, without a ';' between them.
            { @"(?<=\S)\s*\n(?=(SELECT|INSERT|UPDATE|DELETE)\b)", ";\n" },
            { @"^IF (.+?) SELECT 1 ELSE .*", "SELECT CASE WHEN $1 THEN 1 ELSE 0 END" },
            { @"INFORMATION_SCHEMA\.TABLES", "(SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table')" },
            { @"(\w+\.TABLE_SCHEMA) \+ '\.' \+ (\w+\.TABLE_NAME)", "$1 || '.' || $2" },
            // SQLite takes no constraint added to a table, so a cascading foreign key becomes triggers.
            {
                @"^ALTER TABLE (\[\w+\]) ADD CONSTRAINT \[([^\]]+)\] FOREIGN KEY \((\[\w+\])\) REFERENCES (\[\w+\]) \((\[\w+\])\) ON DELETE CASCADE$",
                "CREATE TRIGGER [$2 insert] BEFORE INSERT ON $1 WHEN NEW.$3 NOT IN (SELECT $5 FROM $4) BEGIN SELECT RAISE(ABORT, 'FOREIGN KEY constraint $2 failed'); END;\n"
                + "CREATE TRIGGER [$2 update] BEFORE UPDATE OF $3 ON $1 WHEN NEW.$3 NOT IN (SELECT $5 FROM $4) BEGIN SELECT RAISE(ABORT, 'FOREIGN KEY constraint $2 failed'); END;\n"
                + "CREATE TRIGGER [$2 cascade] AFTER DELETE ON $4 BEGIN DELETE FROM $1 WHERE $3 = OLD.$5; END"
            },
        };

        /// <summary>
        /// Rewrites the T-SQL forms that SQLite lacks into SQLite's own.
        /// </summary>
        public static string Rewrite(string sql)
        {
            for (var i = 0; i < Rewrites.GetLength(0); i++)
                sql = Regex.Replace(sql, Rewrites[i, 0], Rewrites[i, 1], RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // SELECT TOP (n) becomes a LIMIT at the end of the same query, before the parenthesis
            // that closes it as a subquery.
            for (Match top; (top = Regex.Match(sql, @"\bTOP \((\d+)\)\s*", RegexOptions.IgnoreCase)).Success;)
            {
                var end = top.Index + top.Length;
                for (var depth = 0; end < sql.Length && sql[end] != ';'; end++)
                    if ((depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0) < 0) break;
                sql = sql.Substring(0, top.Index) + sql.Substring(top.Index + top.Length, end - top.Index - top.Length) + " LIMIT " + top.Groups[1].Value + sql.Substring(end);
            }
            return sql;
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages, answers each from its SQLite database.
    /// </summary>
    internal class TdsSession
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly string dataFolder;
        private readonly MemoryStream output = new MemoryStream();
        private readonly BinaryWriter w;
        private BinaryReader r;
        private SqliteConnection db;

        public TdsSession(TcpClient client, string dataFolder)
        {
            this.client = client;
            this.dataFolder = dataFolder;
            stream = client.GetStream();
            w = new BinaryWriter(output, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                // Any other message type, such as an attention asking to cancel a request, throws
                // the IOException that closes the connection, where SQL Server would answer it.
                for (int type; (type = Receive()) >= 0; Send())
                {
                    if (type == 0x12) PreLogin();
                    else if (type == 0x10) Login();
                    else
                    {
                        // SQL batch, RPC and transaction manager requests start with ALL_HEADERS.
                        r.ReadBytes(r.ReadInt32() - 4);
                        if (type == 0x01) Execute(Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))), null);
                        else if (type == 0x03) Rpc();
                        else if (type == 0x0E) Transaction();
                        else throw new IOException("Unsupported TDS message type " + type);
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                db?.Dispose();
                client.Dispose();
            }
        }

        private int Receive()
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadFully(header)) return -1;
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(body)) return -1;
                message.Write(body);
            }
            while ((header[1] & 1) == 0);
            r = new BinaryReader(new MemoryStream(message.ToArray()), Encoding.Unicode);
            return header[0];
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        /// <summary>
        /// Sends the reply built in output as tabular result packets of at most 4096 bytes.
        /// </summary>
        private void Send()
        {
            var data = output.ToArray();
            output.SetLength(0);
            for (int offset = 0, id = 1; offset < data.Length || id == 1; id++)
            {
                // Replies are always cut into packets of at most 4096 bytes; the packet size a
                // client asks for at login is never read, where SQL Server would use it.
                var size = Math.Min(4088, data.Length - offset);
                var last = offset + size == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)id, 0 });
                stream.Write(data, offset, size);
                offset += size;
            }
        }

        private void PreLogin()
        {
            // VERSION 13.0.4000, ENCRYPTION not supported (so no TLS), INSTOPT, MARS off.
            w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 13, 0, 0x0F, 0xA0, 0, 0, 2, 0, 0 });
        }

        private void Login()
        {
            var login = ((MemoryStream)r.BaseStream).ToArray();
            string Field(int at) => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
            // OptionFlags2 0x80 asks for Windows (integrated) login, which is not served.
            if ((login[25] & 0x80) != 0 || Field(40).Length == 0)
            {
                Error(18456, "Login failed: only SQL Server logins are served.", 14);
                return;
            }
            // No password is compared with anything, so a SQL login that reaches here succeeds
            // where SQL Server would check its credentials.
            var database = Field(68);
            if (database.Length == 0) database = "master";
            // A database that does not exist is created as a new empty file, where SQL Server
            // refuses a login to an unknown database.
            db = new SqliteConnection("Data Source=" + Path.Combine(dataFolder, database + ".db"));
            db.Open();
            // What is asked of the server itself: SQL Server's engine edition 3, and which
            // databases exist, each a file in the data folder.
            db.CreateFunction("serverproperty", (string name) => name == "EngineEdition" ? 3 : (int?)null);
            db.CreateFunction("db_id", (string name) => File.Exists(Path.Combine(dataFolder, name + ".db")) ? 1 : (int?)null);
            Token(0xE3, (byte)1, database, "master");
            Token(0xE3, (byte)7, (byte)5, Collation, (byte)0);
            Token(0xAD, (byte)1, new byte[] { 0x74, 0, 0, 4 }, "Microsoft SQL Server", new byte[] { 13, 0, 0x0F, 0xA0 });
            Done(0, 0);
        }

        private void Rpc()
        {
            var nameLength = r.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? r.ReadUInt16() : -1;
            r.ReadBytes(nameLength == 0xFFFF ? 0 : nameLength * 2);
            r.ReadUInt16();
            // Only sp_executesql, sent by its procedure id, is run; every other procedure gets
            // error 2812, where SQL Server would run it.
            if (procedure != 10)
            {
                Error(2812, "Only sp_executesql is served.", 16);
                return;
            }
            var values = new List<object>();
            var parameters = new List<SqliteParameter>();
            try
            {
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    var status = r.ReadByte();
                    values.Add(ReadValue());
                    // sp_executesql takes the statement, then the declarations, then the values;
                    // a value marked default (status 2) was not supplied.
                    if (values.Count > 2 && (status & 2) == 0) parameters.Add(new SqliteParameter(name, values[^1] ?? DBNull.Value));
                }
            }
            catch (NotSupportedException e)
            {
                // A parameter type that ReadValue does not handle fails the whole call, though SQL
                // Server takes every TDS type.
                Error(8016, e.Message, 16);
                return;
            }
            Execute((string)values[0], parameters);
        }

        /// <summary>
        /// Reads a parameter's TYPE_INFO and value, as System.Data.SqlClient sends them.
        /// </summary>
        private object ReadValue()
        {
            var type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMEN
                    r.ReadByte();
                    var length = r.ReadByte();
                    if (length == 0) return null;
                    if (type == 0x6D) return length == 4 ? r.ReadSingle() : r.ReadDouble();
                    if (type == 0x6F) return new SqlDateTime(r.ReadInt32(), r.ReadInt32()).Value;
                    return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : r.ReadInt64();
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    r.ReadBytes(2);
                    var scale = r.ReadByte();
                    length = r.ReadByte();
                    if (length == 0) return null;
                    var negative = r.ReadByte() == 0;
                    var mantissa = new byte[16];
                    r.Read(mantissa, 0, length - 1);
                    return new decimal(BitConverter.ToInt32(mantissa, 0), BitConverter.ToInt32(mantissa, 4), BitConverter.ToInt32(mantissa, 8), negative, scale);
                case 0x2A: // DATETIME2N: time in 10^-scale seconds, then days since 0001-01-01
                    scale = r.ReadByte();
                    length = r.ReadByte();
                    if (length == 0) return null;
                    var time = new byte[8];
                    var date = new byte[4];
                    r.Read(time, 0, length - 3);
                    r.Read(date, 0, 3);
                    return new DateTime(BitConverter.ToInt32(date) * TimeSpan.TicksPerDay + BitConverter.ToInt64(time) * (long)Math.Pow(10, 7 - scale));
                case 0xE7: // NVARCHAR
                case 0xA5: // BIGVARBINARY
                    var maxLength = r.ReadUInt16();
                    if (type == 0xE7) r.ReadBytes(5);
                    byte[] data;
                    if (maxLength == 0xFFFF)
                    {
                        // Partly length-prefixed: total length, then chunks up to a zero length.
                        if (r.ReadUInt64() == ulong.MaxValue) return null;
                        var chunks = new MemoryStream();
                        for (int chunk; (chunk = r.ReadInt32()) != 0;) chunks.Write(r.ReadBytes(chunk));
                        data = chunks.ToArray();
                    }
                    else
                    {
                        var size = r.ReadUInt16();
                        if (size == 0xFFFF) return null;
                        data = r.ReadBytes(size);
                    }
                    return type == 0xE7 ? Encoding.Unicode.GetString(data) : data;
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served.");
            }
        }

        private void Transaction()
        {
            var request = r.ReadUInt16();
            var sql = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : request == 8 ? "ROLLBACK" : null;
            // Only begin, commit and rollback are served; other transaction manager requests, such
            // as saving a point, get error 3902, unlike SQL Server.
            if (sql == null)
            {
                Error(3902, "Transaction request " + request + " is not served.", 16);
                return;
            }
            try
            {
                new SqliteCommand(sql, db).ExecuteNonQuery();
            }
            catch (SqliteException e)
            {
                Error(e.SqliteErrorCode, e.Message, 16);
                return;
            }
            // ENVCHANGE 8 begins with the new transaction descriptor; 9 and 10 end it.
            var descriptor = new byte[] { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
            if (request == 5) Token(0xE3, (byte)8, descriptor, (byte)0);
            else Token(0xE3, (byte)(request == 7 ? 9 : 10), (byte)0, descriptor);
            Done(0, 0);
        }

        /// <summary>
        /// Runs a batch in SQLite, answering each result set, then the rows affected or the error.
        /// </summary>
        private void Execute(string sql, List<SqliteParameter> parameters)
        {
            try
            {
                // Only T-SQL that the rewrites turn into valid SQLite runs; anything else fails
                // here with a SQLite error, where SQL Server would run it.
                using (var command = new SqliteCommand(TdsServer.Rewrite(sql), db))
                {
                    if (parameters != null) command.Parameters.AddRange(parameters);
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0) ResultSet(reader);
                        }
                        while (reader.NextResult());
                        Done(reader.RecordsAffected >= 0 ? 0x10 : 0, reader.RecordsAffected);
                    }
                }
            }
            catch (Exception e) when (!(e is IOException))
            {
                // Errors carry SQLite's result codes, or 50000 for any other exception, rather
                // than the error numbers SQL Server would send for the same failure.
                Error(e is SqliteException s ? s.SqliteErrorCode : 50000, e.Message, 16);
            }
        }

        /// <summary>
        /// Answers one result set: the type of a column comes from its declared type, else from its
        /// values; an integer column that fits in 32 bits is int.
        /// </summary>
        private void ResultSet(SqliteDataReader reader)
        {
            var declared = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i).ToLowerInvariant()).ToArray();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                rows.Add(new object[reader.FieldCount]);
                reader.GetValues(rows[^1]);
            }
            var kinds = new char[reader.FieldCount];
            var scales = new byte[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (var i = 0; i < kinds.Length; i++)
            {
                var values = rows.Select(row => row[i]).Where(v => !(v is DBNull)).ToList();
                var t = declared[i];
                // Column types come from the SQLite declaration and the values, not from a schema:
                // every decimal is sent with the largest scale found in its rows, every date as
                // one datetime2 type, every string as nvarchar(max) and every binary as
                // varbinary(max), where SQL Server sends each column's declared type.
                kinds[i] = t.Contains("int") ? (t.Contains("big") || values.Any(v => Convert.ToInt64(v) != (int)Convert.ToInt64(v)) ? 'l' : 'i')
                    : t.Contains("bit") ? 'b'
                    : t.Contains("dec") || t.Contains("num") || t.Contains("money") ? 'm'
                    : t.Contains("real") || t.Contains("floa") || t.Contains("doub") ? 'f'
                    : t.Contains("date") || t.Contains("time") ? 'd'
                    : t.Contains("bin") || t.Contains("blob") || t.Contains("image") ? 'x' : 's';
                w.Write(0);
                w.Write((ushort)1);
                if (kinds[i] == 'i' || kinds[i] == 'l') w.Write(new byte[] { 0x26, (byte)(kinds[i] == 'i' ? 4 : 8) });
                if (kinds[i] == 'b') w.Write(new byte[] { 0x68, 1 });
                if (kinds[i] == 'f') w.Write(new byte[] { 0x6D, 8 });
                if (kinds[i] == 'd') w.Write(new byte[] { 0x2A, 7 });
                if (kinds[i] == 'm')
                {
                    scales[i] = (byte)values.Select(v => decimal.GetBits(Convert.ToDecimal(v, CultureInfo.InvariantCulture))[3] >> 16 & 0xFF).DefaultIfEmpty(0).Max();
                    w.Write(new byte[] { 0x6A, 17, 38, scales[i] });
                }
                if (kinds[i] == 's') w.Write(new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray());
                if (kinds[i] == 'x') w.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                BVarChar(w, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (var i = 0; i < kinds.Length; i++) WriteValue(kinds[i], scales[i], row[i]);
            }
            Done(1, 0);
        }

        private void WriteValue(char kind, byte scale, object value)
        {
            if (value is DBNull)
            {
                if (kind == 's' || kind == 'x') w.Write(ulong.MaxValue);
                else w.Write((byte)0);
                return;
            }
            var invariant = CultureInfo.InvariantCulture;
            switch (kind)
            {
                case 'i':
                    w.Write((byte)4);
                    w.Write(Convert.ToInt32(value));
                    break;
                case 'l':
                    w.Write((byte)8);
                    w.Write(Convert.ToInt64(value));
                    break;
                case 'b':
                    w.Write(new byte[] { 1, (byte)(Convert.ToInt64(value) != 0 ? 1 : 0) });
                    break;
                case 'f':
                    w.Write((byte)8);
                    w.Write(Convert.ToDouble(value, invariant));
                    break;
                case 'm':
                    // The sign, then the unscaled value as a 128-bit little-endian integer.
                    var bits = decimal.GetBits(decimal.Truncate(Math.Round(Convert.ToDecimal(value, invariant), scale) * (decimal)Math.Pow(10, scale)));
                    w.Write(new byte[] { 17, (byte)(bits[3] < 0 ? 0 : 1) });
                    w.Write(bits[0]);
                    w.Write(bits[1]);
                    w.Write(bits[2]);
                    w.Write(0);
                    break;
                case 'd':
                    var ticks = (value is string text ? DateTime.Parse(text, invariant) : Convert.ToDateTime(value, invariant)).Ticks;
                    w.Write((byte)8);
                    w.Write(BitConverter.GetBytes(ticks % TimeSpan.TicksPerDay), 0, 5);
                    w.Write(BitConverter.GetBytes((int)(ticks / TimeSpan.TicksPerDay)), 0, 3);
                    break;
                default:
                    var data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, invariant));
                    w.Write((ulong)data.Length);
                    if (data.Length > 0)
                    {
                        w.Write(data.Length);
                        w.Write(data);
                    }
                    w.Write(0);
                    break;
            }
        }

        /// <summary>
        /// Writes a token with a 2-byte length: strings as B_VARCHAR, bytes and byte arrays raw.
        /// </summary>
        private void Token(byte token, params object[] parts)
        {
            var body = new MemoryStream();
            var writer = new BinaryWriter(body, Encoding.Unicode);
            foreach (var part in parts)
            {
                if (part is string text) BVarChar(writer, text);
                else if (part is byte[] bytes) writer.Write(bytes);
                else writer.Write((byte)part);
            }
            w.Write(token);
            w.Write((ushort)body.Length);
            w.Write(body.ToArray());
        }

        private static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private void Error(int number, string message, byte severity)
        {
            var text = Encoding.Unicode.GetBytes(message);
            Token(0xAA, BitConverter.GetBytes(number), (byte)1, severity, BitConverter.GetBytes((ushort)message.Length), text, "", "", BitConverter.GetBytes(1));
            Done(2, 0);
        }

        private void Done(int status, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }
    }
}
