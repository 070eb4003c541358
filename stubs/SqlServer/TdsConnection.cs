// Part of the SQL Server stand-in (see Program.cs): one client connection speaking the least of
// TDS 7.4 that System.Data.SqlClient needs (see shared/TDS-NOTES.md): prelogin without
// encryption, SQL logins, SQL batches and sp_executesql calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServer
{
    /// <summary>
    /// Serves one client on its own thread: Run reads each TDS message, answers prelogin, login,
    /// SQL batch and RPC requests, and sends back the tokens it built in a memory buffer, while
    /// m_database carries the current database from login and USE statements across batches. Unlike
    /// SQL Server, the user name and password are never checked, every error a statement raises
    /// comes back as number 50000 rather than its own number, and each result column is reported as
    /// nvarchar whatever its data.
    /// </summary>
    public class TdsConnection
    {
        private static readonly byte[] s_collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly Engine m_engine;

        private readonly TcpClient m_client;

        private readonly Stream m_stream;

        private string m_database = "master";

        public TdsConnection(Engine engine, TcpClient client)
        {
            m_engine = engine;
            m_client = client;
            m_stream = client.GetStream();
        }

        public void Run()
        {
            using (m_client)
            {
                try
                {
                    byte type;
                    byte[] request;
                    while ((request = ReadMessage(out type)) != null)
                    {
                        var reply = new BinaryWriter(new MemoryStream());
                        if (type == 0x12)
                        {
                            reply.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                        }
                        else if (type == 0x10 && !Login(reply, request))
                        {
                            Send(reply);
                            return;
                        }
                        else if (type == 0x01)
                        {
                            var headers = BitConverter.ToInt32(request, 0);
                            Execute(reply, Encoding.Unicode.GetString(request, headers, request.Length - headers), new Dictionary<string, string>());
                        }
                        else if (type == 0x03)
                        {
                            Call(reply, request);
                        }

                        Send(reply);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private bool Login(BinaryWriter reply, byte[] login)
        {
            var database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            if (database.Length > 0 && !m_engine.HasDatabase(database))
            {
                Error(reply, 4060, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
                return false;
            }

            m_database = database.Length > 0 ? database : "master";
            Token(reply, 0xAD, Bytes(w =>
            {
                w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
                BVarchar(w, "SQL Server stand-in");
                w.Write(new byte[] { 0x10, 0x00, 0x00, 0x00 });
            }));
            Token(reply, 0xE3, Bytes(w =>
            {
                w.Write(new byte[] { 0x07, 0x05 });
                w.Write(s_collation);
                w.Write((byte)0);
            }));
            Done(reply, 0, 0);
            return true;
        }

        /// <summary>
        /// An RPC request: sp_executesql's statement, its declarations, then the named parameters.
        /// </summary>
        private void Call(BinaryWriter reply, byte[] request)
        {
            var at = BitConverter.ToInt32(request, 0);
            var nameLength = BitConverter.ToUInt16(request, at);
            // The procedure name or id is skipped unread, so every RPC runs as sp_executesql; SQL
            // Server would run the procedure that was named.
            at += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            string sql = null;
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; at < request.Length; index++)
            {
                var name = Encoding.Unicode.GetString(request, at + 1, request[at] * 2);
                at += 1 + request[at] * 2 + 1;
                var value = ReadNVarChar(request, ref at);
                if (index == 0)
                {
                    sql = value;
                }
                else if (index > 1)
                {
                    args[name] = value;
                }
            }

            Execute(reply, sql, args);
        }

        /// <summary>
        /// An nvarchar parameter: type E7, max length, collation, then the value (PLP for nvarchar(max)).
        /// </summary>
        private static string ReadNVarChar(byte[] request, ref int at)
        {
            // Only nvarchar parameters are read, unlike SQL Server, which accepts parameters of
            // every type.
            if (request[at] != 0xE7)
            {
                throw new NotSupportedException("The SQL Server stand-in takes nvarchar parameters only.");
            }

            var maxLength = BitConverter.ToUInt16(request, at + 1);
            at += 8;
            int length;
            if (maxLength != 0xFFFF)
            {
                length = BitConverter.ToUInt16(request, at);
                at += 2 + (length == 0xFFFF ? 0 : length);
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(request, at - length, length);
            }

            at += 8;
            if (BitConverter.ToInt64(request, at - 8) == -1)
            {
                return null;
            }

            var value = new StringBuilder();
            for (; (length = BitConverter.ToInt32(request, at)) > 0; at += 4 + length)
            {
                value.Append(Encoding.Unicode.GetString(request, at + 4, length));
            }

            at += 4;
            return value.ToString();
        }

        private void Execute(BinaryWriter reply, string sql, Dictionary<string, string> args)
        {
            try
            {
                var result = m_engine.Execute(ref m_database, sql, args);
                if (result.Columns != null)
                {
                    reply.Write((byte)0x81);
                    reply.Write((ushort)result.Columns.Length);
                    foreach (var column in result.Columns)
                    {
                        reply.Write(0);
                        reply.Write((ushort)1);
                        reply.Write((byte)0xE7);
                        reply.Write((ushort)8000);
                        reply.Write(s_collation);
                        BVarchar(reply, column);
                    }

                    foreach (var row in result.Rows)
                    {
                        reply.Write((byte)0xD1);
                        foreach (var value in row)
                        {
                            var bytes = Encoding.Unicode.GetBytes(value ?? string.Empty);
                            reply.Write(value == null ? (ushort)0xFFFF : (ushort)bytes.Length);
                            reply.Write(bytes);
                        }
                    }

                    result.Count = result.Rows.Count;
                }

                Done(reply, 0x10, result.Count);
            }
            catch (Exception ex)
            {
                Error(reply, 50000, ex.Message);
            }
        }

        private static void Error(BinaryWriter reply, int number, string message)
        {
            Token(reply, 0xAA, Bytes(w =>
            {
                w.Write(number);
                w.Write(new byte[] { 0x01, 0x10 });
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                BVarchar(w, "SqlServerStandIn");
                BVarchar(w, string.Empty);
                w.Write(1);
            }));
            Done(reply, 0x02, 0);
        }

        private static void Done(BinaryWriter reply, ushort status, long count)
        {
            reply.Write((byte)0xFD);
            reply.Write(status);
            reply.Write((ushort)0);
            reply.Write(count);
        }

        private static void Token(BinaryWriter reply, byte type, byte[] body)
        {
            reply.Write(type);
            reply.Write((ushort)body.Length);
            reply.Write(body);
        }

        private static byte[] Bytes(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        private static void BVarchar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// Reads the packets of one request up to the one marked end of message.
        /// </summary>
        private byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!Fill(header))
                {
                    return null;
                }

                var body = new byte[((header[2] << 8) | header[3]) - 8];
                Fill(body);
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);

            type = header[0];
            return message.ToArray();
        }

        private bool Fill(byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                if ((count = m_stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends a reply in packets of at most 4096 bytes, the last marked end of message.
        /// </summary>
        private void Send(BinaryWriter reply)
        {
            var data = ((MemoryStream)reply.BaseStream).ToArray();
            var offset = 0;
            do
            {
                // Packets are always at most 4096 bytes here, whatever packet size the client
                // asked for at login.
                var size = Math.Min(4088, data.Length - offset);
                var last = offset + size == data.Length;
                m_stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0 }, 0, 8);
                m_stream.Write(data, offset, size);
                offset += size;
            }
            while (offset < data.Length);
        }
    }
}
