// A stand-in for SQL Server, for trying and testing the config program. It is not a database.
// This file is the TDS side: pre-login, LOGIN7, SQL batches and attention, one thread per
// connection. Packets are 8-byte headers (type, status, big-endian length, spid, id, window)
// followed by little-endian data.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// One client connection: its login, its current database and the packets it exchanges.
    /// </summary>
    class Session
    {
        /// <summary>
        /// Version 15.0.2000, encryption 2 (not supported), instance 0 (ok), MARS 0 (off). Any
        /// other encryption answer makes the client start TLS.
        /// </summary>
        static readonly byte[] PreLoginAnswer =
        {
            0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
            15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00
        };

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly BinaryReader reader;
        readonly Catalog catalog;
        public readonly int Id;
        public string Database;
        string loginDatabase;
        byte packetId;

        public Session(TcpClient client, Catalog catalog, int id)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.reader = new BinaryReader(stream);
            this.catalog = catalog;
            this.Id = id;
        }

        public void Log(string text)
        {
            Console.WriteLine("[" + Id + (Database == null ? "" : " " + Database) + "] " + text);
        }

        public void Run()
        {
            try
            {
                using (client)
                {
                    while (Serve())
                    {
                    }
                }
                Log("connection closed");
            }
            catch (Exception e)
            {
                Log("connection dropped: " + e.Message);
            }
        }

        /// <summary>
        /// Answers one request message. Returns false when the connection should end.
        /// </summary>
        bool Serve()
        {
            byte type, status;
            byte[] data = ReadMessage(out type, out status);
            if (data == null || Database == null && type != 0x12 && type != 0x10)
            {
                return false;
            }
            if (Database == null)
            {
                return type == 0x12 ? Send(PreLoginAnswer) : Login(data);
            }

            Reply reply = new Reply();
            if ((status & 0x18) != 0)
            {
                // A pooled connection being reused: SQL Server returns it to the login's database.
                Log("connection reset (database back to " + loginDatabase + ")");
                Database = loginDatabase;
            }
            if (type == 0x01)
            {
                // ALL_HEADERS comes first: a DWORD holding its own total length.
                int skip = BitConverter.ToInt32(data, 0);
                bool ok = catalog.RunBatch(this, Encoding.Unicode.GetString(data, skip, data.Length - skip), reply);
                reply.Done(ok ? (ushort)0x00 : (ushort)0x02, 0);
            }
            else if (type == 0x06)
            {
                Log("attention");
                reply.Done(0x20, 0);
            }
            else
            {
                string text = "The SQL Server stand-in handles only SQL batches, not packet type 0x" + type.ToString("X2") + ".";
                Log(text);
                reply.Message(true, 50000, 16, text);
                reply.Done(0x02, 0);
            }
            return Send(reply.ToArray());
        }

        bool Login(byte[] data)
        {
            string user = LoginField(data, 40, false);
            string database = LoginField(data, 68, false);
            bool known = catalog.CheckLogin(user, LoginField(data, 44, true));
            loginDatabase = catalog.DatabaseName(database.Length == 0 ? "master" : database);
            Reply reply = new Reply();
            if (!known || loginDatabase == null)
            {
                if (known)
                {
                    reply.Message(true, 4060, 16, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                }
                reply.Message(true, 18456, 16, "Login failed for user '" + user + "'.");
                reply.Done(0x02, 0);
                Log("login as '" + user + "' refused: " + (known ? "no database '" + database + "'" : "wrong login or password"));
                Send(reply.ToArray());
                return false;
            }
            Database = loginDatabase;
            Log("login as '" + user + "'");
            reply.LoginAck();
            reply.Done(0x00, 0);
            return Send(reply.ToArray());
        }

        /// <summary>
        /// A LOGIN7 text: at is where its (offset, length in characters) pair lies. The password's
        /// bytes have their nibbles swapped and are then XORed with 0xA5.
        /// </summary>
        static string LoginField(byte[] data, int at, bool password)
        {
            int offset = BitConverter.ToUInt16(data, at);
            byte[] bytes = new byte[BitConverter.ToUInt16(data, at + 2) * 2];
            Array.Copy(data, offset, bytes, 0, bytes.Length);
            for (int i = 0; password && i < bytes.Length; i++)
            {
                int b = bytes[i] ^ 0xA5;
                bytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// Reads packets until one has the end-of-message bit (0x01). Returns the joined data,
        /// or null when the client has gone. The type is the first packet's; the status bits are
        /// those of all its packets together.
        /// </summary>
        byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            status = 0;
            while (true)
            {
                byte[] header = reader.ReadBytes(8);
                byte[] body = header.Length < 8 ? header : reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                if (header.Length < 8 || body.Length < (header[2] << 8 | header[3]) - 8)
                {
                    return null;
                }
                type = message.Length == 0 ? header[0] : type;
                status |= header[1];
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        /// <summary>
        /// Sends a reply (type 0x04) in packets of up to 4096 bytes; only the last has status 0x01.
        /// </summary>
        bool Send(byte[] data)
        {
            for (int offset = 0; offset == 0 || offset < data.Length; )
            {
                int length = Math.Min(4096 - 8, data.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[4] = (byte)(Id >> 8);
                packet[5] = (byte)Id;
                packet[6] = ++packetId;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            return true;
        }
    }

    /// <summary>
    /// The tokens of one reply, in TDS 7.4 form.
    /// </summary>
    class Reply : BinaryWriter
    {
        /// <summary>The batch line of the statement running now, for error and info tokens.</summary>
        public int Line = 1;

        public Reply() : base(new MemoryStream())
        {
        }

        public byte[] ToArray()
        {
            Flush();
            return ((MemoryStream)BaseStream).ToArray();
        }

        /// <summary>
        /// An ERROR token (0xAA) or, for class 0, an INFO token (0xAB).
        /// </summary>
        public void Message(bool error, int number, byte severity, string text)
        {
            const string server = "STANDIN";
            Write((byte)(error ? 0xAA : 0xAB));
            Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            Write(number);
            Write((byte)1);
            Write(severity);
            Write((ushort)text.Length);
            Write(Encoding.Unicode.GetBytes(text));
            ShortText(server);
            ShortText("");
            Write(Line);
        }

        /// <summary>
        /// LOGINACK: interface 1 (T-SQL), TDS 7.4, program name and version 15.0.2000.
        /// </summary>
        public void LoginAck()
        {
            const string program = "SQL Server stand-in";
            Write((byte)0xAD);
            Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            ShortText(program);
            Write(new byte[] { 15, 0, 0x07, 0xD0 });
        }

        /// <summary>
        /// A result set of one nullable nvarchar(128) column and one row, then its DONE with a count.
        /// </summary>
        public void SingleValue(string column, string value)
        {
            Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 0x01, 0x00, 0xE7, 0x00, 0x01, 0x09, 0x04, 0xD0, 0x00, 0x34 });
            ShortText(column);
            Write((byte)0xD1);
            Write((ushort)(value.Length * 2));
            Write(Encoding.Unicode.GetBytes(value));
            Done(0x11, 1);
        }

        /// <summary>
        /// DONE: status 0x01 more follows, 0x02 error, 0x10 count is valid, 0x20 attention answered.
        /// </summary>
        public void Done(ushort status, long count)
        {
            Write((byte)0xFD);
            Write(status);
            Write((ushort)0);
            Write(count);
        }

        void ShortText(string text)
        {
            Write((byte)text.Length);
            Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
