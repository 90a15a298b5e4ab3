// Part of the SQL Server stand-in (see Program.cs): the TDS side of one client connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public partial class Session
    {
        private const byte Reply = 0x04;
        /// <summary>
        /// Every nvarchar column and the collation change sent at login use this one fixed
        /// collation, whatever the table or database was created with.
        /// </summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient tcp;
        private readonly Stream stream;
        private readonly string instanceFolder;
        private readonly MemoryStream output = new MemoryStream();
        private readonly BinaryWriter w;
        private string loginDatabase = "master";

        public Session(TcpClient tcp, string instanceFolder)
        {
            this.tcp = tcp;
            this.stream = tcp.GetStream();
            this.instanceFolder = instanceFolder;
            this.w = new BinaryWriter(this.output, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                byte type;
                while (ReadMessage(out type, out byte status, out byte[] data))
                {
                    // RESETCONNECTION: a pooled connection starts again in its login database.
                    if ((status & 0x08) != 0 && type != 0x10 && !loginDatabase.Equals(currentDatabase, StringComparison.OrdinalIgnoreCase))
                    {
                        OpenDatabase(loginDatabase);
                    }
                    if (type == 0x12)
                    {
                        PreLogin();
                    }
                    else if (type == 0x10)
                    {
                        if (!Login(data))
                        {
                            Send();
                            break;
                        }
                    }
                    else if (type == 0x01)
                    {
                        ExecuteBatch(Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)));
                    }
                    else if (type == 0x03)
                    {
                        Rpc(data);
                    }
                    else if (type == 0x06)
                    {
                        Done(0xFD, 0x20, 0, 0);
                    }
                    Send();
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                database?.Dispose();
                tcp.Close();
            }
        }

        private bool ReadMessage(out byte type, out byte status, out byte[] data)
        {
            MemoryStream message = new MemoryStream();
            type = status = 0;
            byte[] header = new byte[8];
            do
            {
                if (!ReadExactly(header))
                {
                    data = null;
                    return false;
                }
                type = header[0];
                status |= header[1];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                ReadExactly(payload);
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            data = message.ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private void Send()
        {
            byte[] all = output.ToArray();
            output.SetLength(0);
            byte packetId = 1;
            for (int offset = 0; offset < all.Length || offset == 0; packetId++)
            {
                int length = Math.Min(4088, all.Length - offset);
                bool last = offset + length >= all.Length;
                // The SPID bytes of the header are always zero, unlike SQL Server, which sends the
                // session's id there.
                stream.Write(new byte[] { Reply, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId, 0 }, 0, 8);
                stream.Write(all, offset, length);
                offset += length;
                if (last)
                {
                    break;
                }
            }
            stream.Flush();
        }

        /// <summary>
        /// VERSION 15.0.2000, ENCRYPTION = 2 (not supported), INSTOPT = 0 (instance matches), MARS off.
        /// </summary>
        private void PreLogin()
        {
            w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
        }

        private bool Login(byte[] data)
        {
            string user = LoginText(data, 40);
            byte[] password = data.Skip(BitConverter.ToUInt16(data, 44)).Take(BitConverter.ToUInt16(data, 46) * 2)
                .Select(b => (byte)(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) << 4) & 0xF0))).ToArray();
            string requested = LoginText(data, 68);
            // Only the sa login is accepted, checked against the whole text of sa.pwd. SQL
            // Server's other logins and Windows authentication are not available.
            if (!user.Equals("sa", StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(password) != File.ReadAllText(Path.Combine(instanceFolder, "sa.pwd")))
            {
                Error(18456, $"Login failed for user '{user}'.", 14);
                Done(0xFD, 0x02, 0, 0);
                return false;
            }
            if (!File.Exists(DatabaseFile("master")))
            {
                // Unlike SQL Server, master is created here on demand at the first successful
                // login.
                CreateDatabase("master");
            }
            try
            {
                OpenDatabase(requested.Length > 0 ? requested : "master");
            }
            catch (SqlError)
            {
                Error(4060, $"Cannot open database \"{requested}\" requested by the login. The login failed.", 11);
                Done(0xFD, 0x02, 0, 0);
                return false;
            }
            loginDatabase = currentDatabase;
            EnvChange(7, Collation, new byte[0]);
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + 20 * 2 + 4));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar("Microsoft SQL Server");
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Done(0xFD, 0, 0, 0);
            return true;
        }

        private static string LoginText(byte[] data, int offset)
        {
            return Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, offset), BitConverter.ToUInt16(data, offset + 2) * 2);
        }

        /// <summary>
        /// Only sp_databases is served: the databases of this instance.
        /// </summary>
        private void Rpc(byte[] data)
        {
            int offset = BitConverter.ToInt32(data, 0);
            int nameLength = BitConverter.ToUInt16(data, offset);
            string name = nameLength == 0xFFFF ? "#" + BitConverter.ToUInt16(data, offset + 2) : Encoding.Unicode.GetString(data, offset + 2, nameLength * 2);
            if (!name.Split('.').Last().Equals("sp_databases", StringComparison.OrdinalIgnoreCase))
            {
                Error(2812, $"Could not find stored procedure '{name}'.", 16);
                Done(0xFE, 0x02, 0, 0);
                return;
            }
            List<object[]> rows = Directory.GetFiles(instanceFolder, "*.mdf").OrderBy(f => f)
                .Select(f => new object[] { Path.GetFileNameWithoutExtension(f), (int)(new FileInfo(f).Length / 1024), null }).ToList();
            ResultSet(new[] { "DATABASE_NAME", "DATABASE_SIZE", "REMARKS" }, rows);
            Done(0xFF, 0x11, 0xC1, rows.Count);
            w.Write((byte)0x79);
            w.Write(0);
            Done(0xFE, 0, 0, 0);
        }

        /// <summary>
        /// Column types follow the values: whole numbers as int or bigint, other numbers as float,
        /// bytes as varbinary, the rest as nvarchar.
        /// </summary>
        private void ResultSet(string[] names, List<object[]> rows)
        {
            char[] types = names.Select((n, i) =>
            {
                object[] values = rows.Select(r => r[i]).Where(v => v != null && !(v is DBNull)).ToArray();
                // The type is chosen from the values in this one result, not from the declared
                // column types. A column whose values are all null, or a result with no rows, is
                // sent as nvarchar.
                return values.Length == 0 ? 's' : values.All(v => v is int) ? 'i' : values.All(v => v is long || v is int) ? 'l'
                    : values.All(v => v is double || v is long || v is int) ? 'd' : values.All(v => v is byte[]) ? 'b' : 's';
            }).ToArray();
            w.Write((byte)0x81);
            w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)1);
                switch (types[i])
                {
                    case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                    case 'l': w.Write(new byte[] { 0x26, 8 }); break;
                    case 'd': w.Write(new byte[] { 0x6D, 8 }); break;
                    case 'b': w.Write((byte)0xA5); w.Write((ushort)8000); break;
                    default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
                }
                BVarChar(names[i]);
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < names.Length; i++)
                {
                    object value = row[i] is DBNull ? null : row[i];
                    if (value == null)
                    {
                        if (types[i] == 's' || types[i] == 'b') w.Write((ushort)0xFFFF); else w.Write((byte)0);
                        continue;
                    }
                    switch (types[i])
                    {
                        case 'i': w.Write((byte)4); w.Write((int)value); break;
                        case 'l': w.Write((byte)8); w.Write(Convert.ToInt64(value)); break;
                        case 'd': w.Write((byte)8); w.Write(Convert.ToDouble(value)); break;
                        case 'b': w.Write((ushort)((byte[])value).Length); w.Write((byte[])value); break;
                        default:
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                            w.Write((ushort)text.Length);
                            w.Write(text);
                            break;
                    }
                }
            }
        }

        private void Done(byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        /// <summary>
        /// ERROR (class above 10) or INFO token.
        /// </summary>
        private void Error(int number, string message, byte severity)
        {
            string server = Environment.MachineName;
            w.Write((byte)(severity > 10 ? 0xAA : 0xAB));
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(server);
            // The procedure name is always empty and the line number always 1, unlike SQL Server,
            // which reports where the error arose.
            w.Write((byte)0);
            w.Write(1);
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write((byte)(type == 7 ? newValue.Length : newValue.Length / 2));
            w.Write(newValue);
            w.Write((byte)(type == 7 ? oldValue.Length : oldValue.Length / 2));
            w.Write(oldValue);
        }

        private void BVarChar(string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
