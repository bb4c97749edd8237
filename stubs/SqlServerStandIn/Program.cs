// SQL Server stand-in. This is not SQL Server: it is a small TDS 7.4 server on 127.0.0.1:1433 that
// lets the service's SqlDB helper (System.Data.SqlClient) run against MariaDB. Each connection logs
// in to MariaDB with the login's user, password and database; every statement is handed on through
// MySql.Data with its values as parameters, and `EXEC name args` runs as `CALL name(args)`.
// Result sets come back with integers as bigint and all other values as nvarchar(max).
// Usage: SqlServerStandIn ["MySql.Data connection string of MariaDB, without credentials"]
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
using MySql.Data.MySqlClient;

namespace SqlServerStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            string mariaDb = args.Length > 0 ? args[0] : "Server=127.0.0.1;Port=3306";
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433, relaying to " + mariaDb);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, mariaDb).Run()) { IsBackground = true }.Start();
            }
        }
    }

    class Session
    {
        /// <summary>
        /// Replies are always cut into packets of this size, and the login answer reports no packet
        /// size, whereas SQL Server takes the size the client asks for at login and confirms it
        /// with an ENVCHANGE token.
        /// </summary>
        const int PacketSize = 4096;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, CmdSelect = 0xC1;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly string mariaDb;
        MySqlConnection db;

        public Session(TcpClient client, string mariaDb)
        {
            this.client = client;
            this.mariaDb = mariaDb;
            stream = client.GetStream();
        }

        public void Run()
        {
            using (client)
            {
                try
                {
                    byte type;
                    byte[] data;
                    while (ReadMessage(out type, out data))
                    {
                        // Any other message type, including an attention (0x06) sent to cancel a
                        // request, gets an error reply here; SQL Server answers an attention by
                        // cancelling and sending a DONE token with its attention bit set.
                        if (type == 0x12) Send(PreloginResponse());
                        else if (type == 0x10) { if (!Login(data)) return; }
                        else if (type == 0x01) Execute(data, Batch);
                        else if (type == 0x03) Execute(data, Rpc);
                        else Send(Failure("Message type 0x" + type.ToString("X2") + " is not supported by the stand-in"));
                    }
                }
                catch (IOException) { }
                finally { db?.Dispose(); }
            }
        }

        // A message is one or more packets; the last has bit 0x01 (end of message) in its status.
        bool ReadMessage(out byte type, out byte[] data)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(header)) { data = null; return false; }
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body)) { data = null; return false; }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            data = message.ToArray();
            return true;
        }

        bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        // Replies go out as tabular-result packets (type 0x04) of at most PacketSize bytes.
        void Send(byte[] payload)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                int length = size + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(payload, offset, size);
                offset += size;
            } while (offset < payload.Length);
        }

        // VERSION 16.0, and ENCRYPTION 0x02 (not supported), so no TLS follows.
        static byte[] PreloginResponse()
        {
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 };
        }

        bool Login(byte[] login)
        {
            string user = LoginField(login, 40), database = LoginField(login, 68);
            // The password's bytes are sent with their nibbles swapped and XORed with 0xA5.
            int at = BitConverter.ToUInt16(login, 44), length = BitConverter.ToUInt16(login, 46) * 2;
            var password = login.Skip(at).Take(length).Select(b => (byte)(((b ^ 0xA5) << 4) | ((b ^ 0xA5) >> 4))).ToArray();
            var builder = new MySqlConnectionStringBuilder(mariaDb) { UserID = user, Password = Encoding.Unicode.GetString(password) };
            if (database != "") builder.Database = database;
            try
            {
                db = new MySqlConnection(builder.ConnectionString);
                db.Open();
            }
            catch (MySqlException e)
            {
                Send(Failure("Login failed for user '" + user + "': " + e.Message, 18456));
                return false;
            }
            var tokens = new Tokens();
            tokens.Byte(0xAD);
            const string name = "SQL Server stand-in";
            tokens.UShort((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            tokens.Bytes(0x01, 0x74, 0x00, 0x00, 0x04);
            tokens.BString(name);
            tokens.Bytes(16, 0, 0, 0);
            // ENVCHANGE of the SQL collation: SqlClient encodes string parameters with it.
            tokens.Bytes(0xE3, 8, 0, 7, (byte)Collation.Length);
            tokens.Bytes(Collation);
            tokens.Byte(0);
            // The login reply holds only LOGINACK, the collation ENVCHANGE and DONE; SQL Server
            // also sends ENVCHANGE tokens for the database, language and packet size, and INFO
            // messages.
            tokens.Done(0, 0, 0);
            Send(tokens.ToArray());
            return true;
        }

        static string LoginField(byte[] login, int at)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
        }

        // A SQL batch: ALL_HEADERS, then the statement text in UCS-2.
        static string Batch(byte[] data, List<MySqlParameter> parameters)
        {
            int start = BitConverter.ToInt32(data, 0);
            return Encoding.Unicode.GetString(data, start, data.Length - start);
        }

        // An RPC: sp_executesql (procedure id 10) with @stmt, @params and the values, or a stored
        // procedure by name with its parameters.
        static string Rpc(byte[] data, List<MySqlParameter> parameters)
        {
            int pos = BitConverter.ToInt32(data, 0);
            int nameLength = BitConverter.ToUInt16(data, pos);
            pos += 2;
            string procedure = null;
            if (nameLength == 0xFFFF)
            {
                int id = BitConverter.ToUInt16(data, pos);
                // Only sp_executesql is taken by id; SQL Server also accepts the other well-known
                // procedure ids, such as sp_prepare and sp_execute.
                if (id != 10) throw new NotSupportedException("RPC procedure id " + id + " is not supported by the stand-in");
                pos += 2;
            }
            else
            {
                procedure = Encoding.Unicode.GetString(data, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2; // option flags
            var values = new List<MySqlParameter>();
            while (pos < data.Length && data[pos] != 0x80 && data[pos] != 0xFF)
            {
                string name = Encoding.Unicode.GetString(data, pos + 1, data[pos] * 2);
                pos += 1 + data[pos] * 2 + 1; // name, status flags
                values.Add(new MySqlParameter(name, ReadValue(data, ref pos)));
            }
            if (procedure != null)
            {
                parameters.AddRange(values);
                return "CALL " + procedure + "(" + string.Join(",", values.Select(v => v.ParameterName)) + ")";
            }
            // The @params declaration in the second value is dropped, and MariaDB goes by the
            // values' own types, while SQL Server types the parameters by that declaration.
            parameters.AddRange(values.Skip(2));
            return (string)values[0].Value;
        }

        // TYPE_INFO and value of one RPC parameter: the types SqlClient sends for strings, integers,
        // booleans and floating-point numbers.
        static object ReadValue(byte[] data, ref int pos)
        {
            byte type = data[pos++];
            if (type == 0xE7 || type == 0xEF) // nvarchar, nchar
            {
                bool max = BitConverter.ToUInt16(data, pos) == 0xFFFF;
                pos += 2 + Collation.Length;
                if (max) return ReadPlp(data, ref pos);
                int length = BitConverter.ToUInt16(data, pos);
                pos += 2;
                if (length == 0xFFFF) return DBNull.Value;
                pos += length;
                return Encoding.Unicode.GetString(data, pos - length, length);
            }
            // Parameters of other types, such as datetime, decimal or varbinary, throw here,
            // though SQL Server accepts them.
            if (type != 0x26 && type != 0x68 && type != 0x6D) // intn, bitn, fltn
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in");
            int size = data[pos + 1];
            pos += 2 + size;
            int at = pos - size;
            if (size == 0) return DBNull.Value;
            if (type == 0x68) return data[at] != 0;
            if (type == 0x6D) return size == 4 ? (object)BitConverter.ToSingle(data, at) : BitConverter.ToDouble(data, at);
            if (size == 1) return data[at];
            if (size == 2) return BitConverter.ToInt16(data, at);
            return size == 4 ? (object)BitConverter.ToInt32(data, at) : BitConverter.ToInt64(data, at);
        }

        // A partially length-prefixed value: total length (all ones for NULL), chunks, a zero chunk.
        static object ReadPlp(byte[] data, ref int pos)
        {
            ulong total = BitConverter.ToUInt64(data, pos);
            pos += 8;
            if (total == ulong.MaxValue) return DBNull.Value;
            var text = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(data, pos)) != 0; pos += chunk)
            {
                pos += 4;
                text.Write(data, pos, chunk);
            }
            pos += 4;
            return Encoding.Unicode.GetString(text.ToArray());
        }

        void Execute(byte[] data, Func<byte[], List<MySqlParameter>, string> parse)
        {
            var tokens = new Tokens();
            try
            {
                var parameters = new List<MySqlParameter>();
                string sql = Translate(parse(data, parameters));
                using (var command = new MySqlCommand(sql, db))
                {
                    command.CommandTimeout = 0;
                    command.Parameters.AddRange(parameters.ToArray());
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0) WriteResultSet(tokens, reader);
                        } while (reader.NextResult());
                        reader.Close();
                        int affected = reader.RecordsAffected;
                        tokens.Done(affected >= 0 ? DoneCount : (ushort)0, 0, Math.Max(affected, 0));
                    }
                }
            }
            catch (Exception e)
            {
                // Error numbers are MariaDB's, or 50000, and Error always sends class 16, where
                // SQL Server sends its own numbers and a class that follows the error's severity.
                tokens.Error(e is MySqlException m ? m.Number : 50000, e.Message);
                tokens.Done(DoneError, 0, 0);
            }
            Send(tokens.ToArray());
        }

        static readonly Regex Exec = new Regex(@"^\s*EXEC(?:UTE)?\s+([\w.\[\]]+)\s*(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        static string Translate(string sql)
        {
            var match = Exec.Match(sql);
            return match.Success ? "CALL " + match.Groups[1].Value + "(" + match.Groups[2].Value + ")" : sql;
        }

        static void WriteResultSet(Tokens tokens, MySqlDataReader reader)
        {
            var integer = new bool[reader.FieldCount];
            tokens.Byte(0x81);
            tokens.UShort((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var code = Type.GetTypeCode(reader.GetFieldType(i));
                integer[i] = code >= TypeCode.SByte && code <= TypeCode.UInt64;
                // Every column is declared nullable, whereas SQL Server reports each column's real
                // nullability.
                tokens.Bytes(0, 0, 0, 0, 0x01, 0x00); // user type, flags: nullable
                if (integer[i]) tokens.Bytes(0x26, 8);
                else
                {
                    tokens.Bytes(0xE7, 0xFF, 0xFF);
                    tokens.Bytes(Collation);
                }
                tokens.BString(reader.GetName(i));
            }
            int rows = 0;
            for (; reader.Read(); rows++)
            {
                tokens.Byte(0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    object value = reader.GetValue(i);
                    if (integer[i])
                    {
                        if (value is DBNull) tokens.Byte(0);
                        else
                        {
                            tokens.Byte(8);
                            tokens.Bytes(BitConverter.GetBytes(Convert.ToInt64(value)));
                        }
                    }
                    else if (value is DBNull) tokens.Bytes(BitConverter.GetBytes(ulong.MaxValue));
                    else
                    {
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        tokens.Bytes(BitConverter.GetBytes((ulong)text.Length));
                        if (text.Length > 0)
                        {
                            tokens.Bytes(BitConverter.GetBytes(text.Length));
                            tokens.Bytes(text);
                        }
                        tokens.Bytes(0, 0, 0, 0);
                    }
                }
            }
            tokens.Done(DoneMore | DoneCount, CmdSelect, rows);
        }

        static byte[] Failure(string message, int number = 50000)
        {
            var tokens = new Tokens();
            tokens.Error(number, message);
            tokens.Done(DoneError, 0, 0);
            return tokens.ToArray();
        }
    }

    // The token stream of one reply, little-endian as TDS wants it.
    class Tokens
    {
        readonly MemoryStream buffer = new MemoryStream();

        public void Byte(byte value) { buffer.WriteByte(value); }
        public void Bytes(params byte[] values) { buffer.Write(values, 0, values.Length); }
        public void UShort(ushort value) { Bytes(BitConverter.GetBytes(value)); }
        public void BString(string text) { Byte((byte)text.Length); Bytes(Encoding.Unicode.GetBytes(text)); }
        public byte[] ToArray() { return buffer.ToArray(); }

        public void Done(ushort status, ushort command, long rows)
        {
            Byte(0xFD);
            UShort(status);
            UShort(command);
            Bytes(BitConverter.GetBytes(rows));
        }

        // Class 16 makes SqlClient throw a SqlException with the message.
        public void Error(int number, string message)
        {
            Byte(0xAA);
            UShort((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
            Bytes(BitConverter.GetBytes(number));
            Bytes(1, 16);
            UShort((ushort)message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            Bytes(0, 0);
            Bytes(BitConverter.GetBytes(1));
        }
    }
}
