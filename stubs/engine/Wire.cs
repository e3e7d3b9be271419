// Stand-in for the embedded AldeVel helper (the real one is a separate Go program that cannot be had here):
// the wire pieces shared by the Engine channel, the peer links and the directory: JSON lines, length-prefixed
// binary packets (4-byte big-endian header length, 4-byte big-endian body length, UTF-8 JSON header, raw bytes)
// and a request reader that gives named access to the fields the callers send.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace AldeVelHelper
{
    static class Json
    {
        public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
        public static string Write(object value) { return Serializer.Serialize(value); }
        public static Dictionary<string, object> Read(string text)
        {
            Dictionary<string, object> value = Serializer.DeserializeObject(text) as Dictionary<string, object>;
            if (value == null) throw new IOException("The request is not a JSON object.");
            return value;
        }
        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        public static string NewId() { return Guid.NewGuid().ToString("N"); }
    }

    sealed class Packet
    {
        public Dictionary<string, object> Header;
        public byte[] Body;
        public Packet(Dictionary<string, object> header, byte[] body) { Header = header; Body = body ?? new byte[0]; }
    }

    /// <summary>One TCP connection with its own read buffer, so JSON lines and binary packets can follow each other.</summary>
    sealed class Conn : IDisposable
    {
        public const int MaxLine = 64 << 20, MaxHeader = 1 << 20, MaxBody = 64 << 20;
        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly byte[] buffer = new byte[65536];
        int start, end;

        public Conn(TcpClient client)
        {
            this.client = client;
            client.NoDelay = true;
            stream = client.GetStream();
        }

        public static Conn Open(IPEndPoint endpoint, int timeoutMs)
        {
            // Loopback connects are answered at once (accepted or refused), so a blocking connect needs no thread pool.
            TcpClient client = new TcpClient(AddressFamily.InterNetwork);
            try { client.Connect(endpoint); }
            catch (SocketException e) { client.Close(); throw new IOException(e.Message, e); }
            Conn conn = new Conn(client);
            conn.Timeout = timeoutMs;
            return conn;
        }

        public int Timeout { set { stream.ReadTimeout = value <= 0 ? System.Threading.Timeout.Infinite : value; stream.WriteTimeout = stream.ReadTimeout; } }

        bool Fill()
        {
            start = 0;
            end = stream.Read(buffer, 0, buffer.Length);
            return end > 0;
        }

        /// <summary>The next line without its "\n", or null when the other side closed cleanly between lines.</summary>
        public string ReadLine()
        {
            MemoryStream line = null;
            while (true)
            {
                if (start == end && !Fill())
                {
                    if (line == null) return null;
                    throw new IOException("The connection closed in the middle of a request.");
                }
                int at = Array.IndexOf(buffer, (byte)'\n', start, end - start);
                int stop = at < 0 ? end : at;
                if (line == null) line = new MemoryStream();
                line.Write(buffer, start, stop - start);
                if (line.Length > MaxLine) throw new IOException("The request is too large.");
                start = at < 0 ? end : at + 1;
                if (at >= 0) return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length).TrimEnd('\r');
            }
        }

        public byte[] ReadExact(int count)
        {
            byte[] data = new byte[count];
            int done = 0;
            while (done < count)
            {
                if (start == end && !Fill()) throw new IOException("The connection closed in the middle of a packet.");
                int n = Math.Min(count - done, end - start);
                Buffer.BlockCopy(buffer, start, data, done, n);
                start += n; done += n;
            }
            return data;
        }

        static int ReadLength(byte[] b, int at) { return (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]; }
        static void WriteLength(byte[] b, int at, int value) { b[at] = (byte)(value >> 24); b[at + 1] = (byte)(value >> 16); b[at + 2] = (byte)(value >> 8); b[at + 3] = (byte)value; }

        public Packet ReadPacket()
        {
            byte[] lengths = ReadExact(8);
            int header = ReadLength(lengths, 0), body = ReadLength(lengths, 4);
            if (header <= 0 || header > MaxHeader || body < 0 || body > MaxBody) throw new IOException("Invalid packet length.");
            string text = Encoding.UTF8.GetString(ReadExact(header));
            return new Packet(Json.Read(text), ReadExact(body));
        }

        public void WriteLine(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text + "\n");
            stream.Write(data, 0, data.Length);
        }

        public void WritePacket(object header, byte[] body)
        {
            byte[] head = Encoding.UTF8.GetBytes(Json.Write(header));
            body = body ?? new byte[0];
            byte[] frame = new byte[8 + head.Length + body.Length];
            WriteLength(frame, 0, head.Length);
            WriteLength(frame, 4, body.Length);
            Buffer.BlockCopy(head, 0, frame, 8, head.Length);
            Buffer.BlockCopy(body, 0, frame, 8 + head.Length, body.Length);
            stream.Write(frame, 0, frame.Length);
        }

        public void Dispose() { client.Close(); }

        /// <summary>Serves each connection the listener accepts on its own thread until closed() says to stop.</summary>
        public static void AcceptEach(TcpListener listener, Func<bool> closed, Action<TcpClient> serve)
        {
            while (!closed())
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { continue; }
                new System.Threading.Thread(() => serve(client)) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>A request's fields, read by name; the names are case-insensitive and a few take the aliases the callers use.</summary>
    sealed class Req
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public readonly string Command;

        public Req(Dictionary<string, object> raw)
        {
            foreach (KeyValuePair<string, object> pair in raw) values[pair.Key] = pair.Value;
            Command = Str("command");
        }

        public Req(string command, Dictionary<string, object> raw) : this(raw) { Command = command; }

        public bool Has(string name) { object value; return values.TryGetValue(name, out value) && value != null; }
        public object Raw(string name) { object value; values.TryGetValue(name, out value); return value; }
        public void Set(string name, object value) { values[name] = value; }

        /// <summary>The first of the names that is present, as text ("" when none is).</summary>
        public string Str(params string[] names)
        {
            foreach (string name in names)
            {
                object value = Raw(name);
                if (value == null) continue;
                if (value is string) return (string)value;
                if (value is bool) return (bool)value ? "true" : "false";
                if (value is IDictionary || value is IList) return Json.Write(value);
                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            return "";
        }

        public long? Long(params string[] names)
        {
            foreach (string name in names)
            {
                object value = Raw(name);
                if (value == null) continue;
                if (value is string && ((string)value).Trim() == "") continue;
                try { return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture); }
                catch (Exception) { throw new IOException("The field " + name + " must be a number."); }
            }
            return null;
        }

        public bool Bool(string name, bool fallback)
        {
            object value = Raw(name);
            if (value is bool) return (bool)value;
            if (value is string) { bool parsed; if (bool.TryParse((string)value, out parsed)) return parsed; }
            return fallback;
        }

        public Dictionary<string, object> Map(string name) { return Raw(name) as Dictionary<string, object>; }

        public List<Dictionary<string, object>> List(string name)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            IList raw = Raw(name) as IList;
            if (raw != null) foreach (object item in raw) if (item is Dictionary<string, object>) list.Add((Dictionary<string, object>)item);
            return list;
        }

        /// <summary>The peer named by one of the fields, without the "node:" prefix the viewer uses in its list.</summary>
        public string PeerId(params string[] names)
        {
            string value = Str(names).Trim();
            if (value.StartsWith("node:", StringComparison.Ordinal)) value = value.Substring(5);
            return value;
        }
    }
}
