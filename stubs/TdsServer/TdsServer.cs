// Stand-in, not SQL Server: a small TDS 7.4 server that Mono's System.Data.SqlClient connects to.
// It answers PRELOGIN (no encryption), LOGIN7 (any user; the database X is the file DIR/X.db),
// SQL batches, RPC requests (sp_executesql and stored procedures by name, with output
// parameters) and transaction-manager requests, and runs the T-SQL on SQLite through
// stubs/Shared/SqliteScript.cs. Start: mono TdsServer.exe --port N --data DIR [--init DATABASE=FILE]
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Stubs.Sqlite;

namespace Stubs.TdsServer
{
    /// <summary>
    /// Listens on the loopback address and starts one background thread for each accepted client.
    /// Each session reassembles TDS packets into messages, dispatches them by message type and
    /// answers with tokens gathered in a TokenWriter, sent back in 4096-byte packets. The login
    /// opens the session's SQLite database and script, which every later batch, RPC and transaction
    /// request runs on. TdsReader decodes RPC parameter values into .NET objects, and TokenWriter
    /// maps result columns and output parameters onto a handful of SQL types.
    /// </summary>
    public sealed class TdsServer
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpListener mListener;
        private readonly string mDataDir;

        public TdsServer(int pPort, string pDataDir)
        {
            mDataDir = pDataDir;
            Directory.CreateDirectory(pDataDir);
            mListener = new TcpListener(IPAddress.Loopback, pPort);
        }

        public int Port => ((IPEndPoint)mListener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            int port = 1433;
            string dir = ".";
            var init = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--data") dir = args[i + 1];
                if (args[i] == "--init") init.Add(args[i + 1]);
            }
            var server = new TdsServer(port, dir);
            // --init DATABASE=FILE runs a T-SQL file in that database first (a schema, say).
            foreach (string[] pair in init.Select(a => a.Split(new[] { '=' }, 2)))
                using (var cn = SqliteScript.Open(Path.Combine(dir, pair[0] + ".db")))
                    new SqliteScript(cn, false).Run(File.ReadAllText(pair[1]));
            server.Start();
            Console.WriteLine("TDS stand-in listening on 127.0.0.1:{0}, data in {1}", server.Port, Path.GetFullPath(dir));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mListener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = mListener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    new Thread(() => new Session(this, client).Serve()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { mListener.Stop(); }

        /// <summary>One client connection: its SQLite database, its variables and its transaction.</summary>
        private sealed class Session
        {
            private readonly TdsServer mServer;
            private readonly TcpClient mClient;
            private readonly NetworkStream mStream;
            private SqliteScript mScript;
            private Mono.Data.Sqlite.SqliteConnection mConnection;
            private long mTransactionId;

            public Session(TdsServer pServer, TcpClient pClient)
            {
                mServer = pServer;
                mClient = pClient;
                mStream = pClient.GetStream();
            }

            public void Serve()
            {
                try
                {
                    while (true)
                    {
                        byte type, status;
                        byte[] message = ReadMessage(out type, out status);
                        if (message == null)
                            break;
                        // On the reset-connection flag, only the open transaction is rolled back
                        // here, whereas SQL Server also resets the rest of the session state, such
                        // as temporary tables and SET options.
                        if ((status & 0x08) != 0 && mScript != null)
                            mScript.Rollback();
                        var output = new TokenWriter();
                        switch (type)
                        {
                            case 0x12: PreLogin(output); break;
                            case 0x10: Login(message, output); break;
                            case 0x01: Batch(message, output); break;
                            case 0x03: Rpc(message, output); break;
                            case 0x0E: TransactionRequest(message, output); break;
                            case 0x06: output.Done(0xFD, 0x0020, 0, 0); break;
                            default: output.Error(0, 16, "Unsupported request type " + type); output.Done(0xFD, 0x02, 0, 0); break;
                        }
                        Send(0x04, output.ToArray());
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                finally
                {
                    if (mConnection != null) mConnection.Dispose();
                    mClient.Close();
                }
            }

            private byte[] ReadMessage(out byte pType, out byte pStatus)
            {
                var payload = new MemoryStream();
                pType = 0;
                pStatus = 0;
                bool first = true;
                while (true)
                {
                    byte[] header = ReadExactly(8);
                    if (header == null)
                        return null;
                    if (first) { pType = header[0]; pStatus = header[1]; first = false; }
                    int length = (header[2] << 8) | header[3];
                    byte[] body = ReadExactly(length - 8);
                    if (body == null)
                        return null;
                    payload.Write(body, 0, body.Length);
                    if ((header[1] & 0x01) != 0)
                        return payload.ToArray();
                }
            }

            private byte[] ReadExactly(int pCount)
            {
                var buffer = new byte[pCount];
                int read = 0;
                while (read < pCount)
                {
                    int n = mStream.Read(buffer, read, pCount - read);
                    if (n <= 0)
                        return null;
                    read += n;
                }
                return buffer;
            }

            private void Send(byte pType, byte[] pPayload)
            {
                int offset = 0;
                byte packetId = 1;
                do
                {
                    int chunk = Math.Min(PacketSize - 8, pPayload.Length - offset);
                    bool last = offset + chunk >= pPayload.Length;
                    var packet = new byte[chunk + 8];
                    packet[0] = pType;
                    packet[1] = (byte)(last ? 0x01 : 0x00);
                    packet[2] = (byte)((chunk + 8) >> 8);
                    packet[3] = (byte)(chunk + 8);
                    packet[6] = packetId++;
                    Buffer.BlockCopy(pPayload, offset, packet, 8, chunk);
                    mStream.Write(packet, 0, packet.Length);
                    offset += chunk;
                }
                while (offset < pPayload.Length);
                mStream.Flush();
            }

            private static void PreLogin(TokenWriter pOut)
            {
                // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then the terminator.
                byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
                int offset = values.Length * 5 + 1;
                for (int i = 0; i < values.Length; i++)
                {
                    pOut.Byte((byte)i);
                    pOut.UShortBE(offset);
                    pOut.UShortBE(values[i].Length);
                    offset += values[i].Length;
                }
                pOut.Byte(0xFF);
                foreach (byte[] value in values)
                    pOut.Bytes(value);
            }

            private void Login(byte[] pMessage, TokenWriter pOut)
            {
                int dbOffset = BitConverter.ToUInt16(pMessage, 68);
                int dbLength = BitConverter.ToUInt16(pMessage, 70);
                string database = dbLength > 0 ? Encoding.Unicode.GetString(pMessage, dbOffset, dbLength * 2) : "master";
                try
                {
                    mConnection = SqliteScript.Open(Path.Combine(mServer.mDataDir, database + ".db"));
                    mScript = new SqliteScript(mConnection, false);
                }
                catch (Exception ex)
                {
                    pOut.Error(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. {1}", database, ex.Message));
                    pOut.Done(0xFD, 0x02, 0, 0);
                    return;
                }
                pOut.EnvChange(1, pOut.BVarChar(database), pOut.BVarChar("master"));
                pOut.EnvChange(7, pOut.BVarByte(Collation), pOut.BVarByte(new byte[0]));
                // The packet size asked for in LOGIN7 is never read, and the answer always sets
                // 4096, where SQL Server takes the size the client requested.
                pOut.EnvChange(4, pOut.BVarChar(PacketSize.ToString()), pOut.BVarChar(PacketSize.ToString()));
                byte[] name = pOut.BVarChar("SQLite TDS stand-in");
                pOut.Byte(0xAD);
                pOut.UShort(1 + 4 + name.Length + 4);
                pOut.Byte(1);
                pOut.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                pOut.Bytes(name);
                pOut.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
                pOut.Done(0xFD, 0, 0, 0);
            }

            private static int SkipAllHeaders(byte[] pMessage)
            {
                return (int)BitConverter.ToUInt32(pMessage, 0);
            }

            private void Batch(byte[] pMessage, TokenWriter pOut)
            {
                int start = SkipAllHeaders(pMessage);
                string text = Encoding.Unicode.GetString(pMessage, start, pMessage.Length - start);
                mScript.Vars.Clear();
                Run(pOut, () => mScript.Run(text), 0xFD);
                pOut.Done(0xFD, 0, 0, 0);
            }

            /// <summary>Runs statements and writes their results; an error is written as an ERROR token.</summary>
            private bool Run(TokenWriter pOut, Func<List<ScriptOutput>> pRun, byte pDoneToken)
            {
                List<ScriptOutput> outputs;
                try
                {
                    outputs = pRun();
                }
                catch (ScriptError ex)
                {
                    // SQL Server gives each error its own number, but here the number depends only
                    // on severity: 50000 above severity 10 and 0 otherwise.
                    pOut.Error(ex.Severity > 10 ? 50000 : 0, (byte)ex.Severity, ex.Message);
                    pOut.Done(pDoneToken, 0x02 | 0x01, 0, 0);
                    return false;
                }
                foreach (ScriptOutput output in outputs)
                {
                    if (output.Table != null)
                        pOut.Table(output.Table);
                    int status = 0x01 | (output.Counted ? 0x10 : 0);
                    pOut.Done(pDoneToken, status, output.Table != null ? 0xC1 : 0xC3, output.Rows);
                }
                return true;
            }

            private void Rpc(byte[] pMessage, TokenWriter pOut)
            {
                var reader = new TdsReader(pMessage, SkipAllHeaders(pMessage));
                while (!reader.AtEnd)
                {
                    int nameLength = reader.UShort();
                    // Of the well-known procedure IDs, only 10 (sp_executesql) is recognised and
                    // any other ID becomes the name unknown, whereas SQL Server also runs
                    // sp_prepare, sp_execute and the others by ID.
                    string procName = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "unknown") : reader.Unicode(nameLength);
                    reader.UShort();
                    var parameters = new List<RpcParameter>();
                    while (!reader.AtEnd && reader.PeekByte() != 0xFF && reader.PeekByte() != 0x80)
                        parameters.Add(reader.Parameter());
                    if (!reader.AtEnd) reader.Byte();

                    mScript.Vars.Clear();
                    bool ok;
                    if (procName.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    {
                        string text = Convert.ToString(parameters[0].Value);
                        // The second sp_executesql argument, the parameter declarations, is
                        // skipped, so the variables keep the types their values were sent with
                        // rather than the declared types SQL Server would apply.
                        foreach (RpcParameter p in parameters.Skip(2))
                            mScript.Vars[p.Name] = p.Value;
                        ok = Run(pOut, () => mScript.Run(text), 0xFF);
                    }
                    else
                    {
                        var args = parameters.ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
                        ok = Run(pOut, () => mScript.CallProcedure(procName, args), 0xFF);
                        foreach (var pair in args)
                            mScript.Vars[pair.Key] = pair.Value;
                    }
                    pOut.Byte(0x79);
                    pOut.Int(ok ? 0 : -6);
                    int ordinal = 0;
                    foreach (RpcParameter p in parameters)
                    {
                        if (p.IsOutput && ok)
                        {
                            object value;
                            mScript.Vars.TryGetValue(p.Name, out value);
                            pOut.ReturnValue(ordinal, p, value);
                        }
                        ordinal++;
                    }
                    pOut.Done(0xFE, ok ? 0 : 0x02, 0xE0, 0);
                }
            }

            private void TransactionRequest(byte[] pMessage, TokenWriter pOut)
            {
                int requestType = BitConverter.ToUInt16(pMessage, SkipAllHeaders(pMessage));
                byte[] descriptor = BitConverter.GetBytes(mTransactionId);
                try
                {
                    // Only begin (5), commit (7) and rollback (8) act here, and other request
                    // types, such as save transaction, get a bare DONE. The isolation level and
                    // name sent with a begin are not read, unlike in SQL Server.
                    if (requestType == 5)
                    {
                        mScript.Run("BEGIN TRAN");
                        mTransactionId++;
                        pOut.EnvChange(8, pOut.BVarByte(BitConverter.GetBytes(mTransactionId)), pOut.BVarByte(new byte[0]));
                    }
                    else if (requestType == 7 || requestType == 8)
                    {
                        if (requestType == 7) mScript.Run("COMMIT");
                        else mScript.Rollback();
                        pOut.EnvChange(requestType == 7 ? (byte)9 : (byte)10, pOut.BVarByte(new byte[0]), pOut.BVarByte(descriptor));
                    }
                    pOut.Done(0xFD, 0, 0, 0);
                }
                catch (ScriptError ex)
                {
                    pOut.Error(50000, 16, ex.Message);
                    pOut.Done(0xFD, 0x02, 0, 0);
                }
            }
        }

        private sealed class RpcParameter
        {
            public string Name;
            public bool IsOutput;
            public byte Type;
            public int Length;
            public byte Scale;
            public object Value;
        }

        /// <summary>Reads the values of an RPC request.</summary>
        private sealed class TdsReader
        {
            private readonly byte[] mData;
            private int mPos;

            public TdsReader(byte[] pData, int pPos) { mData = pData; mPos = pPos; }

            public bool AtEnd => mPos >= mData.Length;
            public byte PeekByte() => mData[mPos];
            public byte Byte() => mData[mPos++];
            public int UShort() { int v = BitConverter.ToUInt16(mData, mPos); mPos += 2; return v; }
            public byte[] Take(int n) { var b = new byte[n]; Buffer.BlockCopy(mData, mPos, b, 0, n); mPos += n; return b; }
            public string Unicode(int pChars) => Encoding.Unicode.GetString(Take(pChars * 2));

            public RpcParameter Parameter()
            {
                var p = new RpcParameter { Name = Unicode(Byte()) };
                p.IsOutput = (Byte() & 0x01) != 0;
                p.Type = Byte();
                switch (p.Type)
                {
                    case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                        p.Length = Byte();
                        p.Value = Fixed(p.Type, Byte());
                        break;
                    case 0x6A: case 0x6C:
                        p.Length = Byte(); Byte(); p.Scale = Byte();
                        int len = Byte();
                        p.Value = len == 0 ? null : (object)ToDecimal(Take(len), p.Scale);
                        break;
                    case 0x28:
                        p.Value = Byte() == 0 ? null : (object)Date(Take(3));
                        break;
                    case 0x29: case 0x2A: case 0x2B:
                        p.Scale = Byte();
                        p.Value = DateTime2(p.Type, p.Scale, Byte());
                        break;
                    case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                        p.Length = UShort();
                        bool text = p.Type != 0xA5 && p.Type != 0xAD;
                        if (text) Take(5);
                        byte[] bytes = p.Length == 0xFFFF ? Plp() : Short();
                        p.Value = bytes == null ? null : !text ? bytes : (object)(p.Type == 0xE7 || p.Type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.UTF8.GetString(bytes));
                        break;
                    default:
                        int size = p.Type == 0x30 || p.Type == 0x32 ? 1 : p.Type == 0x34 ? 2 : p.Type == 0x38 || p.Type == 0x3B || p.Type == 0x3A || p.Type == 0x7A ? 4 : p.Type == 0x1F ? 0 : 8;
                        p.Value = Fixed(p.Type, size);
                        break;
                }
                return p;
            }

            private byte[] Short()
            {
                int len = UShort();
                return len == 0xFFFF ? null : Take(len);
            }

            private byte[] Plp()
            {
                ulong total = BitConverter.ToUInt64(Take(8), 0);
                if (total == ulong.MaxValue)
                    return null;
                var ms = new MemoryStream();
                while (true)
                {
                    int chunk = (int)BitConverter.ToUInt32(Take(4), 0);
                    if (chunk == 0) break;
                    ms.Write(Take(chunk), 0, chunk);
                }
                return ms.ToArray();
            }

            private object Fixed(byte pType, int pLength)
            {
                if (pLength == 0)
                    return null;
                byte[] b = Take(pLength);
                switch (pType)
                {
                    case 0x68: case 0x32: return b[0] != 0;
                    case 0x6D: case 0x3E: case 0x3B: return pLength == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                    case 0x6E: case 0x3C: case 0x7A:
                        return pLength == 4 ? BitConverter.ToInt32(b, 0) / 10000m : (((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m;
                    case 0x6F: case 0x3D: case 0x3A:
                        return pLength == 4
                            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0));
                    case 0x24: return new Guid(b);
                    default:
                        return pLength == 1 ? b[0] : pLength == 2 ? BitConverter.ToInt16(b, 0) : pLength == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                }
            }

            private static decimal ToDecimal(byte[] pBytes, byte pScale)
            {
                var bits = new int[4];
                for (int i = 0; i < 3 && 1 + i * 4 < pBytes.Length; i++)
                    bits[i] = BitConverter.ToInt32(pBytes, 1 + i * 4);
                return new decimal(bits[0], bits[1], bits[2], pBytes[0] == 0, pScale);
            }

            private static DateTime Date(byte[] b) => new DateTime(1, 1, 1).AddDays(b[0] | (b[1] << 8) | (b[2] << 16));

            private object DateTime2(byte pType, byte pScale, int pLength)
            {
                if (pLength == 0)
                    return null;
                byte[] b = Take(pLength);
                int timeLength = pScale <= 2 ? 3 : pScale <= 4 ? 4 : 5;
                long units = 0;
                for (int i = timeLength - 1; i >= 0; i--)
                    units = (units << 8) | b[i];
                long ticks = units * (long)Math.Pow(10, 7 - pScale);
                if (pType == 0x29)
                    return new TimeSpan(ticks);
                return Date(b.Skip(timeLength).Take(3).ToArray()).AddTicks(ticks);
            }
        }

        /// <summary>Writes the tokens of a server answer.</summary>
        private sealed class TokenWriter
        {
            private readonly MemoryStream mBuffer = new MemoryStream();

            public byte[] ToArray() => mBuffer.ToArray();
            public void Byte(byte b) => mBuffer.WriteByte(b);
            public void Bytes(byte[] b) => mBuffer.Write(b, 0, b.Length);
            public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));
            public void UShortBE(int v) { Byte((byte)(v >> 8)); Byte((byte)v); }
            public void Int(int v) => Bytes(BitConverter.GetBytes(v));

            public byte[] BVarChar(string s)
            {
                var b = new byte[1 + s.Length * 2];
                b[0] = (byte)s.Length;
                Encoding.Unicode.GetBytes(s, 0, s.Length, b, 1);
                return b;
            }

            public byte[] BVarByte(byte[] v) => new[] { (byte)v.Length }.Concat(v).ToArray();

            public void EnvChange(byte pType, byte[] pNew, byte[] pOld)
            {
                Byte(0xE3);
                UShort(1 + pNew.Length + pOld.Length);
                Byte(pType);
                Bytes(pNew);
                Bytes(pOld);
            }

            public void Done(byte pToken, int pStatus, int pCurCmd, long pRows)
            {
                Byte(pToken);
                UShort(pStatus);
                UShort(pCurCmd);
                Bytes(BitConverter.GetBytes(pRows));
            }

            public void Error(int pNumber, byte pClass, string pMessage)
            {
                byte[] text = Encoding.Unicode.GetBytes(pMessage);
                byte[] server = BVarChar("sqlite"), proc = BVarChar(string.Empty);
                Byte(0xAA);
                UShort(4 + 1 + 1 + 2 + text.Length + server.Length + proc.Length + 4);
                Int(pNumber);
                Byte(1);
                Byte(pClass);
                UShort(pMessage.Length);
                Bytes(text);
                Bytes(server);
                Bytes(proc);
                Int(1);
            }

            public void Table(DataTable pTable)
            {
                // Result columns are reduced to these few types and all are flagged nullable.
                // Every string is sent as nvarchar(max) and every decimal with precision 38, so
                // clients see types other than those SQL Server would report for the same query.
                var kinds = pTable.Columns.Cast<DataColumn>().Select(c => Kind(c.DataType)).ToArray();
                var scales = pTable.Columns.Cast<DataColumn>().Select(c => (byte)pTable.Rows.Cast<DataRow>()
                    .Where(r => r[c] is decimal).Select(r => (decimal.GetBits((decimal)r[c])[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max()).ToArray();
                Byte(0x81);
                UShort(pTable.Columns.Count);
                for (int i = 0; i < kinds.Length; i++)
                {
                    Int(0);
                    UShort(0x0001);
                    TypeInfo(kinds[i], scales[i]);
                    Bytes(BVarChar(pTable.Columns[i].ColumnName));
                }
                foreach (DataRow row in pTable.Rows)
                {
                    Byte(0xD1);
                    for (int i = 0; i < kinds.Length; i++)
                        Value(kinds[i], scales[i], row[i] is DBNull ? null : row[i]);
                }
            }

            public void ReturnValue(int pOrdinal, RpcParameter pParameter, object pValue)
            {
                char kind = ParameterKind(pParameter);
                byte scale = pParameter.Scale;
                Byte(0xAC);
                UShort(pOrdinal);
                Bytes(BVarChar(pParameter.Name));
                Byte(0x01);
                Int(0);
                UShort(0x0001);
                TypeInfo(kind, scale);
                Value(kind, scale, pValue);
            }

            /// <summary>i int, l bigint, f float, m decimal, s nvarchar(max), d datetime, b bit, x varbinary(max).</summary>
            private static char Kind(Type pType)
            {
                if (pType == typeof(int) || pType == typeof(short) || pType == typeof(byte)) return 'i';
                if (pType == typeof(long)) return 'l';
                if (pType == typeof(double) || pType == typeof(float)) return 'f';
                if (pType == typeof(decimal)) return 'm';
                if (pType == typeof(DateTime)) return 'd';
                if (pType == typeof(bool)) return 'b';
                if (pType == typeof(byte[])) return 'x';
                return 's';
            }

            private static char ParameterKind(RpcParameter p)
            {
                switch (p.Type)
                {
                    case 0x26: return p.Length == 8 ? 'l' : 'i';
                    case 0x7F: return 'l';
                    case 0x30: case 0x34: case 0x38: return 'i';
                    case 0x6D: case 0x3E: case 0x3B: return 'f';
                    case 0x6A: case 0x6C: case 0x6E: case 0x3C: case 0x7A: return 'm';
                    case 0x6F: case 0x3D: case 0x3A: case 0x28: case 0x2A: case 0x2B: return 'd';
                    case 0x68: case 0x32: return 'b';
                    case 0xA5: case 0xAD: return 'x';
                    default: return 's';
                }
            }

            private void TypeInfo(char pKind, byte pScale)
            {
                switch (pKind)
                {
                    case 'i': Byte(0x26); Byte(4); break;
                    case 'l': Byte(0x26); Byte(8); break;
                    case 'f': Byte(0x6D); Byte(8); break;
                    case 'm': Byte(0x6A); Byte(17); Byte(38); Byte(pScale); break;
                    case 'd': Byte(0x6F); Byte(8); break;
                    case 'b': Byte(0x68); Byte(1); break;
                    case 'x': Byte(0xA5); UShort(0xFFFF); break;
                    default: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
                }
            }

            private void Value(char pKind, byte pScale, object pValue)
            {
                if (pKind == 's' || pKind == 'x')
                {
                    if (pValue == null)
                    {
                        Bytes(BitConverter.GetBytes(ulong.MaxValue));
                        return;
                    }
                    byte[] data = pKind == 'x' ? (byte[])pValue : Encoding.Unicode.GetBytes(Convert.ToString(pValue));
                    Bytes(BitConverter.GetBytes((ulong)data.Length));
                    if (data.Length > 0)
                    {
                        Int(data.Length);
                        Bytes(data);
                    }
                    Int(0);
                    return;
                }
                if (pValue == null)
                {
                    Byte(0);
                    return;
                }
                switch (pKind)
                {
                    case 'i': Byte(4); Int(Convert.ToInt32(pValue)); break;
                    case 'l': Byte(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(pValue))); break;
                    case 'f': Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(pValue))); break;
                    case 'b': Byte(1); Byte((byte)(Convert.ToBoolean(pValue) ? 1 : 0)); break;
                    case 'd':
                        DateTime d = Convert.ToDateTime(pValue);
                        Byte(8);
                        Int((d.Date - new DateTime(1900, 1, 1)).Days);
                        Bytes(BitConverter.GetBytes((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)));
                        break;
                    case 'm':
                        decimal m = Math.Round(Convert.ToDecimal(pValue), pScale);
                        int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(m) * (decimal)Math.Pow(10, pScale)));
                        Byte(17);
                        Byte((byte)(m < 0 ? 0 : 1));
                        Int(bits[0]); Int(bits[1]); Int(bits[2]); Int(0);
                        break;
                }
            }
        }
    }
}
