// Stand-in for Microsoft SQL Server, written for this project's tests and tries: it is not SQL Server.
// It listens on 127.0.0.1, speaks the TDS protocol to SqlClient (no TLS), and holds each database's
// schema in memory (Engine.cs): tables, columns, defaults, keys, indexes, views and procedures, no rows.
// It serves only what the update program, SqlConnection.GetSchema and the SQL-DMO stand-in send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            new Server(AppDomain.CurrentDomain.BaseDirectory).Start(port);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>The listener and the sessions; one request is served at a time.</summary>
    public class Server
    {
        public readonly Engine Engine;
        public readonly List<Session> Sessions = new List<Session>();
        private int nextSpid = 51;

        /// <param name="folder">Backup files ("c:\x.bak") are mapped under folder/disk.</param>
        public Server(string folder)
        {
            Engine = new Engine(this, Path.Combine(folder, "disk"));
        }

        public void Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    Session s = new Session(this, listener.AcceptTcpClient());
                    lock (this) { s.Spid = nextSpid++; Sessions.Add(s); }
                    new Thread(s.Run) { IsBackground = true }.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }
    }

    public class Session
    {
        private readonly Server server;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private int packetSize = 4096;
        public int Spid;
        public string Login = "";
        public string Database = "master";
        /// <summary>The database as it was at BEGIN TRANSACTION, put back by a rollback.</summary>
        public System.Data.DataSet Snapshot;

        public Session(Server server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            stream = client.GetStream();
        }

        /// <summary>Ends the session, as KILL does.</summary>
        public void Kill()
        {
            client.Close();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] payload;
                while (Read(out type, out payload))
                {
                    Reply reply = new Reply();
                    lock (server)
                    {
                        try
                        {
                            Dispatch(type, payload, reply);
                        }
                        catch (Exception e)
                        {
                            reply = new Reply();
                            // Every failure, including a SqlError that carries its own Number, is
                            // reported as error 50000 with class 16, and only its message is kept.
                            // SQL Server instead sends each error's own number and severity.
                            reply.Error(50000, e.Message, 16);
                            reply.Done(0xFD, 2, 0);
                        }
                    }
                    Write(reply.ToArray());
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (server) { server.Sessions.Remove(this); }
                client.Close();
            }
        }

        private void Dispatch(byte type, byte[] payload, Reply reply)
        {
            switch (type)
            {
                case 0x12: PreLogin(reply); break;
                case 0x10: Login7(payload, reply); break;
                case 0x01: server.Engine.Batch(this, Encoding.Unicode.GetString(payload, Headers(payload), payload.Length - Headers(payload)), null, reply, false); break;
                case 0x03: Rpc(payload, reply); break;
                case 0x0E: Transaction(payload, reply); break;
                case 0x06: reply.Done(0xFD, 0x20, 0); break;
                default: throw new SqlError(0, "Unsupported TDS message " + type);
            }
        }

        private static int Headers(byte[] p)
        {
            return BitConverter.ToInt32(p, 0);
        }

        private bool Read(out byte type, out byte[] payload)
        {
            MemoryStream ms = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!Fill(header)) { payload = null; return false; }
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(data)) { payload = null; return false; }
                ms.Write(data, 0, data.Length);
                if ((header[1] & 1) != 0) break;
            }
            payload = ms.ToArray();
            return true;
        }

        private bool Fill(byte[] buf)
        {
            int got = 0;
            while (got < buf.Length)
            {
                int n = stream.Read(buf, got, buf.Length - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }

        private void Write(byte[] data)
        {
            int id = 1, pos = 0;
            do
            {
                int n = Math.Min(packetSize - 8, data.Length - pos);
                byte[] packet = new byte[n + 8];
                packet[0] = 4;
                packet[1] = (byte)(pos + n == data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[4] = (byte)(Spid >> 8);
                packet[5] = (byte)Spid;
                packet[6] = (byte)id++;
                Buffer.BlockCopy(data, pos, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                pos += n;
            } while (pos < data.Length);
        }

        private void PreLogin(Reply r)
        {
            // VERSION, ENCRYPTION = NOT_SUP (no TLS), INSTOPT, MARS off.
            byte[] options = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                               10, 50, 0, 0, 0, 0, 2, 0, 0 };
            r.W.Write(options);
        }

        private void Login7(byte[] p, Reply r)
        {
            packetSize = BitConverter.ToInt32(p, 8);
            // Any login name is accepted, and the password is never read or checked. SQL Server
            // authenticates the login and fails a bad one with error 18456.
            Login = Field(p, 40);
            string db = Field(p, 68);
            if (db != "" && !server.Engine.Databases.ContainsKey(db))
            {
                r.Error(4060, "Cannot open database \"" + db + "\" requested by the login. The login failed.", 11);
                r.Done(0xFD, 2, 0);
                return;
            }
            if (db != "") Database = server.Engine.Databases[db].DataSetName;
            r.EnvChange(1, r.BVarChar(Database), r.BVarChar("master"));
            r.EnvChange(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
            r.EnvChange(4, r.BVarChar(packetSize.ToString()), r.BVarChar("4096"));
            byte[] name = r.BVarChar("Microsoft SQL Server");
            r.W.Write((byte)0xAD);
            r.W.Write((short)(1 + 4 + name.Length + 4));
            r.W.Write((byte)1);
            r.W.Write(new byte[] { 0x74, 0, 0, 4 });
            r.W.Write(name);
            r.W.Write(new byte[] { 10, 50, 0x06, 0x40 });
            r.Done(0xFD, 0, 0);
        }

        private static string Field(byte[] p, int at)
        {
            int offset = BitConverter.ToUInt16(p, at), length = BitConverter.ToUInt16(p, at + 2);
            return Encoding.Unicode.GetString(p, offset, length * 2);
        }

        private void Rpc(byte[] p, Reply r)
        {
            int pos = Headers(p);
            int nameLength = BitConverter.ToUInt16(p, pos);
            pos += 2;
            string proc;
            if (nameLength == 0xFFFF)
            {
                proc = BitConverter.ToUInt16(p, pos) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(p, pos);
                pos += 2;
            }
            else
            {
                proc = Encoding.Unicode.GetString(p, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2;
            List<object> values = new List<object>();
            Dictionary<string, object> named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (pos < p.Length)
            {
                string name = Encoding.Unicode.GetString(p, pos + 1, p[pos] * 2);
                pos += 1 + p[pos] * 2 + 1;
                object value = Value(p, ref pos);
                values.Add(value);
                if (name != "") named[name] = value;
            }
            // Only sp_executesql is run. Any other procedure, including the system procedures SQL
            // Server provides, fails here with error 2812.
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && values.Count > 0)
            {
                server.Engine.Batch(this, (string)values[0], named, r, true);
            }
            else
            {
                r.Error(2812, "Could not find stored procedure '" + proc + "'.", 16);
                r.Done(0xFE, 2, 0);
            }
        }

        /// <summary>Reads one RPC parameter value: the string and integer types that SqlClient sends.</summary>
        private static object Value(byte[] p, ref int pos)
        {
            byte type = p[pos++];
            if (type == 0x26)
            {
                pos++;
                int length = p[pos++];
                object v = length == 0 ? (object)DBNull.Value
                    : length == 8 ? BitConverter.ToInt64(p, pos) : length == 4 ? BitConverter.ToInt32(p, pos)
                    : length == 2 ? (object)BitConverter.ToInt16(p, pos) : p[pos];
                pos += length;
                return v;
            }
            if (type != 0xE7 && type != 0xA7 && type != 0xEF && type != 0xAF)
            {
                // Only INTN and the nvarchar, varchar, nchar and char types are accepted, and any
                // other type is refused with 8016, whereas SQL Server accepts every TDS type. The
                // five collation bytes are skipped, and single-byte text is always decoded as code
                // page 1252, not by the collation sent.
                throw new SqlError(8016, "The parameter type " + type + " is not supported.");
            }
            Encoding enc = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252);
            int max = BitConverter.ToUInt16(p, pos);
            pos += 2 + 5;
            if (max != 0xFFFF)
            {
                int length = BitConverter.ToUInt16(p, pos);
                pos += 2;
                if (length == 0xFFFF) return DBNull.Value;
                pos += length;
                return enc.GetString(p, pos - length, length);
            }
            ulong total = BitConverter.ToUInt64(p, pos);
            pos += 8;
            if (total == ulong.MaxValue) return DBNull.Value;
            MemoryStream ms = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(p, pos)) != 0; pos += chunk)
            {
                pos += 4;
                ms.Write(p, pos, chunk);
            }
            pos += 4;
            return enc.GetString(ms.ToArray());
        }

        private void Transaction(byte[] p, Reply r)
        {
            int request = BitConverter.ToUInt16(p, Headers(p));
            byte[] descriptor = { 8, (byte)Spid, 0, 0, 0, 0, 0, 0, 1 };
            byte[] none = { 0 };
            if (request == 5)
            {
                // A transaction here is a whole copy of the session's current database. Other
                // sessions see uncommitted changes, other databases are not covered, and a
                // rollback also discards anything other sessions changed in the meantime. SQL
                // Server instead isolates the transaction and undoes only its own work.
                Snapshot = server.Engine.Databases[Database].Copy();
                r.EnvChange(8, descriptor, none);
            }
            else if (request == 7 || request == 8)
            {
                if (request == 8 && Snapshot != null) server.Engine.Databases[Database] = Snapshot;
                Snapshot = null;
                r.EnvChange((byte)(request == 7 ? 9 : 10), none, descriptor);
            }
            else
            {
                r.Error(0, "Unsupported transaction request " + request, 16);
                r.Done(0xFD, 2, 0);
                return;
            }
            r.Done(0xFD, 0, 0);
        }
    }

    /// <summary>An error that SQL Server would raise: number, message and class 16.</summary>
    public class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    /// <summary>Builds the token stream of one reply.</summary>
    public class Reply
    {
        private readonly MemoryStream ms = new MemoryStream();
        public readonly BinaryWriter W;

        public Reply()
        {
            W = new BinaryWriter(ms, Encoding.Unicode);
        }

        public byte[] ToArray()
        {
            return ms.ToArray();
        }

        public byte[] BVarChar(string s)
        {
            byte[] b = new byte[1 + s.Length * 2];
            b[0] = (byte)s.Length;
            Encoding.Unicode.GetBytes(s, 0, s.Length, b, 1);
            return b;
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            W.Write((byte)0xE3);
            W.Write((short)(1 + newValue.Length + oldValue.Length));
            W.Write(type);
            W.Write(newValue);
            W.Write(oldValue);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); status 0x10 when count holds.</summary>
        public void Done(byte token, int status, long count)
        {
            W.Write(token);
            W.Write((short)status);
            W.Write((short)((status & 0x10) != 0 ? 0xC1 : 0));
            W.Write(count);
        }

        public void Error(int number, string message, byte errorClass)
        {
            byte[] server = BVarChar("127.0.0.1");
            W.Write((byte)0xAA);
            W.Write((short)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
            W.Write(number);
            W.Write((byte)1);
            W.Write(errorClass);
            W.Write((short)message.Length);
            W.Write(Encoding.Unicode.GetBytes(message));
            W.Write(server);
            W.Write((byte)0);
            W.Write(1);
        }

        /// <summary>A result set: int columns as INTN, everything else as nvarchar(max).</summary>
        public void Rows(System.Data.DataTable t)
        {
            W.Write((byte)0x81);
            W.Write((short)t.Columns.Count);
            foreach (System.Data.DataColumn c in t.Columns)
            {
                W.Write(0);
                W.Write((short)1);
                if (c.DataType == typeof(int))
                {
                    W.Write(new byte[] { 0x26, 4 });
                }
                else
                {
                    W.Write(new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                W.Write(BVarChar(c.ColumnName));
            }
            foreach (System.Data.DataRow row in t.Rows)
            {
                W.Write((byte)0xD1);
                foreach (System.Data.DataColumn c in t.Columns)
                {
                    object v = row[c];
                    if (c.DataType == typeof(int))
                    {
                        W.Write((byte)(v == DBNull.Value ? 0 : 4));
                        if (v != DBNull.Value) W.Write((int)v);
                    }
                    else if (v == DBNull.Value)
                    {
                        W.Write(ulong.MaxValue);
                    }
                    else
                    {
                        byte[] b = Encoding.Unicode.GetBytes(v.ToString());
                        W.Write((long)b.Length);
                        if (b.Length > 0)
                        {
                            W.Write(b.Length);
                            W.Write(b);
                        }
                        W.Write(0);
                    }
                }
            }
        }
    }
}
