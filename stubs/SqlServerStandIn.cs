// Stand-in for the POS's SQL Server instance .\gft: a SQL Server Browser on UDP 127.0.0.1:1434 and just
// enough TDS on a free TCP port for SQLModel.fetchData, whose selects it evaluates against data.json.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public static class SqlServerStandIn
    {
        public static void Start(JObject databases)
        {
            TcpListener tds = new TcpListener(IPAddress.Loopback, 0);
            tds.Start();
            UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            byte[] text = Encoding.ASCII.GetBytes("ServerName;localhost;InstanceName;gft;IsClustered;No;Version;15.0.2000.5;tcp;" + ((IPEndPoint)tds.LocalEndpoint).Port + ";;");
            byte[] reply = new byte[] { 5, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray();
            Run(() => { while (true) { IPEndPoint from = null; browser.Receive(ref from); browser.Send(reply, reply.Length, from); } });
            Run(() => { while (true) { TcpClient client = tds.AcceptTcpClient(); Run(() => Serve(client.GetStream(), databases)); } });
        }

        static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        static void Serve(NetworkStream stream, JObject databases)
        {
            JObject database = null;
            byte[] header = new byte[8];
            while (true)
            {
                MemoryStream message = new MemoryStream();
                do
                {
                    if (!ReadFully(stream, header))
                        return;
                    byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                    ReadFully(stream, part);
                    message.Write(part, 0, part.Length);
                } while ((header[1] & 1) == 0);
                byte[] p = message.ToArray();
                MemoryStream answer = new MemoryStream();
                BinaryWriter w = new BinaryWriter(answer, Encoding.Unicode);
                if (header[0] == 0x12)
                    w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 15, 0, 7, 208, 0, 0, 2, 0, 0 });
                else if (header[0] == 0x10)
                {
                    // Only the database name is read from the login, so any user name and password
                    // are accepted, unlike SQL Server, which rejects wrong credentials. A name
                    // missing from data.json leaves database null, so later selects return no row,
                    // where SQL Server would fail the login.
                    string name = Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, 68), BitConverter.ToUInt16(p, 70) * 2);
                    database = (JObject)databases.GetValue(name, StringComparison.OrdinalIgnoreCase);
                    w.Write((byte)0xAD);
                    w.Write((ushort)(1 + 4 + 1 + 2 * "Stubs".Length + 4));
                    w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                    WriteName(w, "Stubs");
                    w.Write(new byte[] { 15, 0, 7, 208 });
                    WriteDone(w, 0, 0, 0);
                }
                else if (header[0] == 0x01)
                {
                    int start = BitConverter.ToInt32(p, 0);
                    string value = Select(database, Encoding.Unicode.GetString(p, start, p.Length - start), out string column);
                    w.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                    WriteName(w, column);
                    if (value != null)
                    {
                        w.Write((byte)0xD1);
                        w.Write((ushort)(value.Length * 2));
                        w.Write(Encoding.Unicode.GetBytes(value));
                    }
                    WriteDone(w, 0x10, 0xC1, value == null ? 0 : 1);
                }
                int length = (int)answer.Length + 8;
                stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
                stream.Write(answer.ToArray(), 0, length - 8);
            }
        }

        // Evaluates "select [top n] <column> from <table> where <column> = <value>": the first matching row's value, or null.
        static string Select(JObject database, string statement, out string column)
        {
            // Any other statement gives an empty result with a column named value, where SQL
            // Server would run it or report an error.
            Match m = Regex.Match(statement, @"^\s*select\s+(?:top\s+\d+\s+)?(\w+)\s+from\s+(\w+)\s+where\s+(\w+)\s*=\s*'?([^']*?)'?\s*;?\s*$", RegexOptions.IgnoreCase);
            column = m.Success ? m.Groups[1].Value : "value";
            JToken rows = database?.GetValue(m.Groups[2].Value, StringComparison.OrdinalIgnoreCase);
            if (!m.Success || rows == null)
                return null;
            JObject row = rows.Children<JObject>().FirstOrDefault(r => (string)r.GetValue(m.Groups[3].Value, StringComparison.OrdinalIgnoreCase) == m.Groups[4].Value);
            return (string)row?.GetValue(column, StringComparison.OrdinalIgnoreCase);
        }

        static void WriteName(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        static void WriteDone(BinaryWriter w, ushort status, ushort command, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }
    }
}
