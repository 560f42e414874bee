// Stand-in for SQL Server (test and development use only): the TDS 7.4 side that SqlClient talks
// to. Pre-login answers "encryption not supported", so only Encrypt=false connections work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Statements from every connection and from RunScript run under the one shared Lock, so
    /// batches never run at the same time, unlike SQL Server, which runs sessions concurrently.
    /// </summary>
    public class Server
    {
        private readonly Dictionary<string, Database> databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        private TcpListener listener;
        public readonly object Lock = new object();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>A database is made the first time a login or USE names it.</summary>
        public Database GetDatabase(string name)
        {
            lock (databases)
            {
                if (!databases.TryGetValue(name, out var db)) databases[name] = db = new Database { Name = name };
                return db;
            }
        }

        /// <summary>Listens on 127.0.0.1; port 0 takes a free port.</summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    new Thread(() => new Connection(this, client).Serve()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Stop();

        /// <summary>Runs a script whose batches are separated by GO lines, from database master.</summary>
        public void RunScript(string script)
        {
            var session = new Session { Server = this, Database = GetDatabase("master") };
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length == 0) continue;
                lock (Lock) Statements.Execute(session, batch);
            }
        }
    }

    public static class Tds
    {
        /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 1033, case-insensitive, sort order 52.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public static readonly Encoding Ansi = Encoding.Latin1;
    }

    /// <summary>The tokens of one reply.</summary>
    public class TokenWriter
    {
        public readonly MemoryStream Stream = new MemoryStream();
        private readonly BinaryWriter w;

        public TokenWriter() { w = new BinaryWriter(Stream, Encoding.Unicode); }

        public void BVarChar(string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

        public void Done(byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        public void EnvChange(byte type, byte[] value, byte[] old)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + value.Length + old.Length));
            w.Write(type);
            w.Write(value);
            w.Write(old);
        }

        private static byte[] BText(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

        public void EnvChange(byte type, string value, string old) => EnvChange(type, BText(value), BText(old));

        public void LoginAck()
        {
            string name = "Microsoft SQL Server";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(name);
            w.Write(new byte[] { 15, 0, 0x10, 0x39 });
        }

        public void Error(SqlError error)
        {
            var body = new TokenWriter();
            body.w.Write(error.Number);
            body.w.Write((byte)1);
            body.w.Write((byte)16);
            body.UsVarChar(error.Message);
            body.BVarChar("standin");
            body.BVarChar("");
            body.w.Write(1);
            w.Write((byte)0xAA);
            w.Write((ushort)body.Stream.Length);
            w.Write(body.Stream.ToArray());
        }

        public void ReturnStatus() { w.Write((byte)0x79); w.Write(0); }

        public void Results(ResultSet set)
        {
            w.Write((byte)0x81);
            w.Write((ushort)set.Columns.Count);
            foreach (var c in set.Columns)
            {
                w.Write(0);
                w.Write((ushort)((c.Nullable ? 0x01 : 0) | (c.Identity ? 0x10 : 0x08)));
                TypeInfo(c.Type);
                BVarChar(c.Name);
            }
            foreach (var row in set.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++) Value(set.Columns[i].Type, row[i], set.Columns[i].Nullable);
            }
        }

        private void TypeInfo(SqlType t)
        {
            switch (t.Name)
            {
                case "tinyint": case "smallint": case "int": case "bigint": w.Write((byte)0x26); w.Write((byte)t.MaxLength); break;
                case "bit": w.Write((byte)0x68); w.Write((byte)1); break;
                case "float": case "real": w.Write((byte)0x6D); w.Write((byte)t.MaxLength); break;
                case "datetime": w.Write((byte)0x6F); w.Write((byte)8); break;
                case "decimal": case "numeric":
                    // SQL Server announces 17 bytes for every decimal; SqlClient's bulk copy writes that many.
                    w.Write((byte)(t.Name == "decimal" ? 0x6A : 0x6C)); w.Write((byte)17); w.Write(t.Precision); w.Write(t.Scale); break;
                default:
                    byte code = t.Name switch { "char" => 0xAF, "varchar" => 0xA7, "nchar" => 0xEF, "nvarchar" => 0xE7, "binary" => 0xAD, _ => 0xA5 };
                    w.Write(code);
                    w.Write((ushort)(t.IsMax ? 0xFFFF : t.MaxLength));
                    if (t.IsText) w.Write(Tds.Collation);
                    break;
            }
        }

        /// <summary>
        /// SqlClient reads a NOT NULL column of a fixed-size type without the length byte.
        /// </summary>
        private void Value(SqlType t, object v, bool nullable)
        {
            if (t.IsText || t.IsBinary)
            {
                byte[] bytes = v == null ? null : v is byte[] b ? b : t.IsUnicode ? Encoding.Unicode.GetBytes(Convert.ToString(v)) : Tds.Ansi.GetBytes(Convert.ToString(v));
                if (!t.IsMax) { w.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length)); if (bytes != null) w.Write(bytes); return; }
                if (bytes == null) { w.Write(ulong.MaxValue); return; }
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                w.Write(0);
                return;
            }
            if (v == null) { w.Write((byte)0); return; }
            v = t.Coerce(v);
            byte[] data;
            switch (v)
            {
                case byte x: data = new[] { x }; break;
                case short x: data = BitConverter.GetBytes(x); break;
                case int x: data = BitConverter.GetBytes(x); break;
                case long x: data = BitConverter.GetBytes(x); break;
                case bool x: data = new[] { x ? (byte)1 : (byte)0 }; break;
                case double x: data = BitConverter.GetBytes(x); break;
                case float x: data = BitConverter.GetBytes(x); break;
                case DateTime x:
                    data = BitConverter.GetBytes((x.Date - new DateTime(1900, 1, 1)).Days)
                        .Concat(BitConverter.GetBytes((uint)Math.Round(x.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)))).ToArray();
                    break;
                case decimal x:
                    var unscaled = new BigInteger(Math.Round(Math.Abs(x) * (decimal)Math.Pow(10, t.Scale)));
                    var magnitude = new byte[t.DecimalBytes - 1];
                    var raw = unscaled.ToByteArray();
                    Array.Copy(raw, magnitude, Math.Min(raw.Length, magnitude.Length));
                    data = new[] { x < 0 ? (byte)0 : (byte)1 }.Concat(magnitude).ToArray();
                    break;
                default: throw new SqlError(257, "Value of type " + v.GetType().Name + " cannot be sent.");
            }
            if (nullable || t.IsDecimal) w.Write((byte)data.Length);
            w.Write(data);
        }
    }

    /// <summary>Reads client messages: TYPE_INFO and values of RPC parameters and bulk rows.</summary>
    public class MessageReader
    {
        private readonly BinaryReader r;
        private readonly MemoryStream stream;

        public MessageReader(byte[] message)
        {
            stream = new MemoryStream(message);
            r = new BinaryReader(stream);
        }

        public bool AtEnd => stream.Position >= stream.Length;
        public byte Byte() => r.ReadByte();
        public ushort UShort() => r.ReadUInt16();
        public int Int() => r.ReadInt32();
        public string Chars(int count) => Encoding.Unicode.GetString(r.ReadBytes(count * 2));
        public string BVarChar() => Chars(r.ReadByte());
        public void SkipAllHeaders() => r.ReadBytes(r.ReadInt32() - 4);
        public byte PeekByte()
        {
            int b = stream.ReadByte();
            stream.Position--;
            return (byte)b;
        }

        public class TypeInfo
        {
            public byte Code;
            public int Length;
            public byte Scale;
        }

        public TypeInfo ReadTypeInfo()
        {
            var t = new TypeInfo { Code = r.ReadByte() };
            switch (t.Code)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24: t.Length = r.ReadByte(); break;
                case 0x6A: case 0x6C: t.Length = r.ReadByte(); r.ReadByte(); t.Scale = r.ReadByte(); break;
                case 0x30: case 0x32: t.Length = -1; break;
                case 0x34: t.Length = -2; break;
                case 0x38: case 0x3B: case 0x7A: case 0x3A: t.Length = -4; break;
                case 0x7F: case 0x3E: case 0x3D: case 0x3C: t.Length = -8; break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: t.Length = r.ReadUInt16(); r.ReadBytes(5); break;
                case 0xA5: case 0xAD: t.Length = r.ReadUInt16(); break;
                // Only the type codes listed here can be read. SQL Server also accepts other
                // types, such as date, time, datetime2 and xml, which here end the RPC or bulk
                // load with error 4813.
                default: throw new SqlError(4813, "Type 0x" + t.Code.ToString("X2") + " is not supported by this server.");
            }
            return t;
        }

        public object ReadValue(TypeInfo t)
        {
            byte[] data;
            if (t.Length < 0) data = r.ReadBytes(-t.Length);
            else if (t.Code >= 0xA5)
            {
                if (t.Length == 0xFFFF)
                {
                    if (r.ReadUInt64() == ulong.MaxValue) return null;
                    var plp = new MemoryStream();
                    for (int chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32()) plp.Write(r.ReadBytes(chunk));
                    data = plp.ToArray();
                }
                else
                {
                    int length = r.ReadUInt16();
                    if (length == 0xFFFF) return null;
                    data = r.ReadBytes(length);
                }
                if (t.Code == 0xA5 || t.Code == 0xAD) return data;
                return t.Code == 0xE7 || t.Code == 0xEF ? Encoding.Unicode.GetString(data) : Tds.Ansi.GetString(data);
            }
            else
            {
                int length = r.ReadByte();
                if (length == 0) return null;
                data = r.ReadBytes(length);
            }
            switch (t.Code)
            {
                case 0x6A: case 0x6C:
                    var value = (decimal)new BigInteger(data.Skip(1).Concat(new byte[] { 0 }).ToArray()) / (decimal)Math.Pow(10, t.Scale);
                    return data[0] == 0 ? -value : value;
                case 0x68: case 0x32: return data[0] != 0;
                case 0x6D: case 0x3E: case 0x3B: return data.Length == 4 ? (object)BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                case 0x6F: case 0x3D: case 0x3A:
                    if (data.Length == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2));
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(data, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                case 0x6E: case 0x3C: case 0x7A:
                    return (data.Length == 4 ? BitConverter.ToInt32(data, 0) : ((long)BitConverter.ToInt32(data, 0) << 32) | BitConverter.ToUInt32(data, 4)) / 10000m;
                case 0x24: return new Guid(data);
                default:
                    switch (data.Length)
                    {
                        case 1: return data[0];
                        case 2: return BitConverter.ToInt16(data, 0);
                        case 4: return BitConverter.ToInt32(data, 0);
                        default: return BitConverter.ToInt64(data, 0);
                    }
            }
        }
    }

    /// <summary>One client connection: pre-login, login, then batches, RPCs and bulk loads.</summary>
    public class Connection
    {
        private readonly Server server;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private int packetSize = 4096;
        private Session session;
        private string loginDatabase;

        public Connection(Server server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            stream = client.GetStream();
        }

        public void Serve()
        {
            try
            {
                while (true)
                {
                    var message = ReadMessage(out byte type, out byte status);
                    if (message == null) break;
                    if ((status & 0x08) != 0 && session != null) session = NewSession();
                    var reply = new TokenWriter();
                    switch (type)
                    {
                        case 0x12: Send(PreLogin(), 0x04); continue;
                        case 0x10: Login(message, reply); break;
                        case 0x01: Batch(message, reply); break;
                        case 0x03: Rpc(message, reply); break;
                        case 0x07: BulkLoad(message, reply); break;
                        // The attention is answered with its DONE at once and nothing is
                        // cancelled, since the previous message on this connection has already
                        // been fully answered; SQL Server cancels the running request.
                        case 0x06: reply.Done(0xFD, 0x20, 0); break;
                        default: reply.Error(new SqlError(4002, "The incoming tabular data stream (TDS) protocol stream is incorrect.")); reply.Done(0xFD, 0x02, 0); break;
                    }
                    Send(reply.Stream.ToArray(), 0x04);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally { client.Close(); }
        }

        private Session NewSession() => new Session { Server = server, Database = server.GetDatabase(loginDatabase) };

        private byte[] ReadMessage(out byte type, out byte status)
        {
            var message = new MemoryStream();
            type = status = 0;
            var header = new byte[8];
            do
            {
                if (!ReadExactly(header)) return null;
                type = header[0];
                status |= header[1];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body)) return null;
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private void Send(byte[] payload, byte type)
        {
            int max = packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(max, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                var packet = new byte[length + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            } while (offset < payload.Length);
        }

        private static byte[] PreLogin()
        {
            var data = new List<byte[]> { new byte[] { 15, 0, 0x10, 0x39, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var options = new List<byte>();
            var payload = new List<byte>();
            int offset = data.Count * 5 + 1;
            for (int i = 0; i < data.Count; i++)
            {
                options.AddRange(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)data[i].Length });
                payload.AddRange(data[i]);
                offset += data[i].Length;
            }
            options.Add(0xFF);
            return options.Concat(payload).ToArray();
        }

        /// <summary>
        /// Any login is accepted: only the packet size and database name are read, and no user name
        /// or password is checked, unlike SQL Server, which rejects bad credentials.
        /// </summary>
        private void Login(byte[] message, TokenWriter reply)
        {
            packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(message, 8)));
            int databaseOffset = BitConverter.ToUInt16(message, 68), databaseLength = BitConverter.ToUInt16(message, 70);
            loginDatabase = databaseLength > 0 ? Encoding.Unicode.GetString(message, databaseOffset, databaseLength * 2) : "master";
            session = NewSession();
            reply.EnvChange(1, loginDatabase, "master");
            reply.EnvChange(7, new byte[] { 5 }.Concat(Tds.Collation).ToArray(), new byte[] { 0 });
            reply.LoginAck();
            reply.EnvChange(4, packetSize.ToString(), "4096");
            reply.Done(0xFD, 0, 0);
        }

        private void Batch(byte[] message, TokenWriter reply)
        {
            int headers = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
            Run(reply, sql, 0xFD);
            reply.Done(0xFD, 0, 0);
        }

        /// <summary>Only sp_executesql: statement, parameter list, then the named parameters.</summary>
        private void Rpc(byte[] message, TokenWriter reply)
        {
            var reader = new MessageReader(message);
            reader.SkipAllHeaders();
            int nameLength = reader.UShort();
            bool executeSql = nameLength == 0xFFFF ? reader.UShort() == 10 : Names.Equal(reader.Chars(nameLength), "sp_executesql");
            reader.UShort();
            if (!executeSql)
            {
                reply.Error(new SqlError(2812, "Could not find stored procedure."));
                reply.Done(0xFE, 0x02, 0);
                return;
            }
            var values = new List<KeyValuePair<string, object>>();
            while (!reader.AtEnd && reader.PeekByte() != 0xFF && reader.PeekByte() != 0x80)
            {
                string name = reader.BVarChar();
                reader.Byte();
                values.Add(new KeyValuePair<string, object>(name, reader.ReadValue(reader.ReadTypeInfo())));
            }
            session.Parameters.Clear();
            foreach (var value in values.Skip(2)) session.Parameters[value.Key] = value.Value;
            bool ok = Run(reply, (string)values[0].Value, 0xFF);
            session.Parameters.Clear();
            reply.ReturnStatus();
            reply.Done(0xFE, ok ? (ushort)0 : (ushort)0x02, 0);
        }

        private bool Run(TokenWriter reply, string sql, byte doneToken)
        {
            List<StatementResult> results;
            try
            {
                lock (server.Lock) results = Statements.Execute(session, sql);
            }
            catch (SqlError error)
            {
                reply.Error(error);
                reply.Done(doneToken, 0x02, 0);
                return false;
            }
            foreach (var result in results)
            {
                if (result.Set != null) reply.Results(result.Set);
                long? count = result.Set != null ? result.Set.Rows.Count : result.RowCount;
                reply.Done(doneToken, (ushort)(0x01 | (count.HasValue ? 0x10 : 0)), count ?? 0);
            }
            return true;
        }

        /// <summary>The rows of an "insert bulk" sent before: COLMETADATA, ROW tokens, DONE.</summary>
        private void BulkLoad(byte[] message, TokenWriter reply)
        {
            try
            {
                var reader = new MessageReader(message);
                if (session.BulkTable == null || reader.Byte() != 0x81) throw new SqlError(4804, "The bulk load was not announced by an insert bulk statement.");
                var columns = new List<KeyValuePair<string, MessageReader.TypeInfo>>();
                for (int count = reader.UShort(), i = 0; i < count; i++)
                {
                    reader.Int();
                    reader.UShort();
                    var type = reader.ReadTypeInfo();
                    columns.Add(new KeyValuePair<string, MessageReader.TypeInfo>(reader.BVarChar(), type));
                }
                var rows = new List<List<KeyValuePair<string, object>>>();
                while (reader.Byte() == 0xD1)
                {
                    rows.Add(columns.Select(c => new KeyValuePair<string, object>(c.Key, reader.ReadValue(c.Value))).ToList());
                }
                long inserted;
                lock (server.Lock) inserted = Statements.Insert(session.BulkTable, rows, session.BulkKeepNulls);
                reply.Done(0xFD, 0x10, inserted);
            }
            catch (SqlError error)
            {
                reply.Error(error);
                reply.Done(0xFD, 0x02, 0);
            }
            finally
            {
                session.BulkTable = null;
            }
        }
    }
}
