// A stand-in for SQL Server, not SQL Server: a small TDS server on 127.0.0.1 that takes the login
// of sa and runs BACKUP DATABASE by copying <name>.mdf from its data folder to the backup path.
// Usage: mono SqlServer.exe <sa password> <data folder> [port, default 1433]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    static class Program
    {
        static string pwd, data;

        static void Main(string[] args)
        {
            pwd = args[0];
            data = args[1];
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 2 ? int.Parse(args[2]) : 1433);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream s = client.GetStream();
                    int type;
                    byte[] p;
                    while ((p = Read(s, out type)) != null)
                    {
                        BinaryWriter w = new BinaryWriter(new MemoryStream());
                        bool go = true;
                        // The pre-login reply is a fixed byte block that ignores the client's
                        // packet, whereas SQL Server builds its reply from the client's options,
                        // such as encryption.
                        if (type == 0x12)
                            w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                                16, 0, 0, 0, 0, 0, 2, 0, 0 });
                        else if (type == 0x10)
                            go = Login(p, w);
                        else
                            Execute(p, type, w);
                        byte[] body = ((MemoryStream)w.BaseStream).ToArray();
                        byte[] head = { 4, 1, (byte)((body.Length + 8) >> 8), (byte)(body.Length + 8), 0, 0, 1, 0 };
                        s.Write(head, 0, 8);
                        s.Write(body, 0, body.Length);
                        if (!go)
                            return;
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        // Reads one message, which may span several packets; null when the client has gone.
        static byte[] Read(Stream s, out int type)
        {
            MemoryStream m = new MemoryStream();
            byte[] head = new byte[8];
            type = 0;
            do
            {
                if (!Fill(s, head))
                    return null;
                byte[] b = new byte[(head[2] << 8 | head[3]) - 8];
                if (!Fill(s, b))
                    return null;
                m.Write(b, 0, b.Length);
                type = head[0];
            } while ((head[1] & 1) == 0);
            return m.ToArray();
        }

        static bool Fill(Stream s, byte[] b)
        {
            for (int n = 0, r; n < b.Length; n += r)
                if ((r = s.Read(b, n, b.Length - n)) <= 0)
                    return false;
            return true;
        }

        static string Text(byte[] p, int at)
        {
            return Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2);
        }

        static bool Login(byte[] p, BinaryWriter w)
        {
            string user = Text(p, 40);
            byte[] b = new byte[BitConverter.ToUInt16(p, 46) * 2];
            for (int i = 0; i < b.Length; i++)
            {
                int x = p[BitConverter.ToUInt16(p, 44) + i] ^ 0xA5;
                b[i] = (byte)(x << 4 | x >> 4);
            }
            if (user != "sa" || Encoding.Unicode.GetString(b) != pwd)
            {
                Error(w, 18456, 14, "Login failed for user '" + user + "'.");
                Done(w, 0xFD, 2);
                return false;
            }
            Token(w, 0xE3, 1, BVarChar("master"), BVarChar("master"));
            Token(w, 0xE3, 7, new byte[] { 5, 9, 4, 0xD0, 0, 0x34, 0 });
            Token(w, 0xE3, 4, BVarChar("4096"), BVarChar("4096"));
            Token(w, 0xAD, 1, new byte[] { 0x74, 0, 0, 4 }, BVarChar("SqlServer"), new byte[] { 1, 0, 0, 0 });
            Done(w, 0xFD, 0);
            return true;
        }

        // Runs the statement of an sp_executesql RPC; any other message is refused like any other statement.
        static void Execute(byte[] p, int type, BinaryWriter w)
        {
            List<string> values = new List<string>();
            Dictionary<string, string> named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = BitConverter.ToInt32(p, 0) + 6; type == 3 && i < p.Length; )
            {
                string name = Encoding.Unicode.GetString(p, i + 1, p[i] * 2);
                i += 1 + p[i] * 2 + 1 + 1 + 2 + 5;
                int length = BitConverter.ToUInt16(p, i);
                values.Add(named[name] = Encoding.Unicode.GetString(p, i + 2, length));
                i += 2 + length;
            }
            Match m = Regex.Match(values.Count > 0 ? values[0] : "", @"^\s*BACKUP\s+DATABASE\s+(\S+)\s+TO\s+DISK\s*=\s*(\S+?)\s*;?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                Error(w, 50000, 16, "This stand-in for SQL Server runs only BACKUP DATABASE.");
                Done(w, 0xFE, 2);
                return;
            }
            string database = Value(m.Groups[1].Value, named), disk = Value(m.Groups[2].Value, named);
            // A relative path resolves against the stub's working directory, whereas SQL Server
            // resolves it against its default backup folder.
            string mdf = Path.Combine(data, database + ".mdf"), target = Path.GetFullPath(disk.Replace('\\', '/'));
            if (!File.Exists(mdf))
                Error(w, 911, 16, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.");
            else if (!Directory.Exists(Path.GetDirectoryName(target)))
                Error(w, 3201, 16, "Cannot open backup device '" + disk + "'. Operating system error 3(The system cannot find the path specified.).");
            else
            {
                // An existing target is replaced, whereas SQL Server by default appends a new
                // backup set to existing media unless WITH INIT is given.
                File.Copy(mdf, target, true);
                Done(w, 0xFE, 0);
                return;
            }
            Done(w, 0xFE, 2);
        }

        // A parameter's value, a quoted literal without its quotes, or a plain name as it stands.
        static string Value(string token, Dictionary<string, string> named)
        {
            if (token.StartsWith("@"))
                return named[token];
            return token.StartsWith("'") ? token.Trim('\'').Replace("''", "'") : token;
        }

        static byte[] BVarChar(string s)
        {
            byte[] b = new byte[1 + s.Length * 2];
            b[0] = (byte)s.Length;
            Encoding.Unicode.GetBytes(s, 0, s.Length, b, 1);
            return b;
        }

        // A token with a 2-byte length that counts what follows it: a leading byte, then the parts.
        static void Token(BinaryWriter w, byte token, byte first, params byte[][] parts)
        {
            MemoryStream m = new MemoryStream();
            m.WriteByte(first);
            foreach (byte[] part in parts)
                m.Write(part, 0, part.Length);
            w.Write(token);
            w.Write((ushort)m.Length);
            w.Write(m.ToArray());
        }

        static void Error(BinaryWriter w, int number, byte level, string text)
        {
            byte[] n = BitConverter.GetBytes(number);
            byte[] t = Encoding.Unicode.GetBytes(" " + text);
            t[0] = (byte)text.Length;
            t[1] = (byte)(text.Length >> 8);
            Token(w, 0xAA, n[0], new byte[] { n[1], n[2], n[3], 1, level }, t, BVarChar("SqlServer"), BVarChar(""), new byte[4]);
        }

        static void Done(BinaryWriter w, byte token, ushort status)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(0L);
        }
    }
}
