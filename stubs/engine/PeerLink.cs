// Stand-in for the embedded AldeVel helper's direct connections between PCs: each helper listens on a loopback
// port that it registers with the directory, and the helpers exchange binary packets (JSON header plus raw bytes:
// screen frames, file data) over pooled TCP connections. One reply packet answers each packet.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AldeVelHelper
{
    /// <summary>The other helper answered and refused (as opposed to not being reachable).</summary>
    sealed class PeerRefused : IOException { public PeerRefused(string message) : base(message) { } }

    sealed class PeerLink
    {
        readonly TcpListener listener;
        readonly Func<Packet, Packet> handler;
        readonly Dictionary<int, Stack<Conn>> idle = new Dictionary<int, Stack<Conn>>();
        public readonly int Port;
        volatile bool closed;

        public PeerLink(Func<Packet, Packet> handler)
        {
            this.handler = handler;
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() => Conn.AcceptEach(listener, () => closed, Serve)) { IsBackground = true, Name = "peer-listener" }.Start();
        }

        public void Close() { closed = true; listener.Stop(); }

        void Serve(TcpClient client)
        {
            using (Conn conn = new Conn(client))
            {
                try
                {
                    while (true)
                    {
                        Packet request = conn.ReadPacket();
                        Packet reply;
                        try { reply = handler(request); }
                        catch (Exception e)
                        {
                            if (!(e is IOException) && !(e is InvalidOperationException)) Console.Error.WriteLine(e);
                            reply = new Packet(new Dictionary<string, object> { { "ok", false }, { "error", e.Message } }, null);
                        }
                        conn.WritePacket(reply.Header, reply.Body);
                    }
                }
                catch (Exception) { }
            }
        }

        Conn Take(int port, out bool pooled)
        {
            lock (idle)
            {
                Stack<Conn> stack;
                if (idle.TryGetValue(port, out stack) && stack.Count > 0) { pooled = true; return stack.Pop(); }
            }
            pooled = false;
            return Conn.Open(new IPEndPoint(IPAddress.Loopback, port), 3000);
        }

        void Give(int port, Conn conn)
        {
            lock (idle)
            {
                Stack<Conn> stack;
                if (!idle.TryGetValue(port, out stack)) idle[port] = stack = new Stack<Conn>();
                if (stack.Count < 8) { stack.Push(conn); return; }
            }
            conn.Dispose();
        }

        /// <summary>Sends one packet to the helper at the port and returns its reply; a refusal becomes IOException.</summary>
        public Packet Send(int port, Dictionary<string, object> header, byte[] body, int timeoutMs = 15000)
        {
            if (port <= 0) throw new IOException("That PC cannot be reached.");
            for (int attempt = 0; ; attempt++)
            {
                bool pooled;
                Conn conn;
                try { conn = Take(port, out pooled); }
                catch (Exception e) when (e is IOException || e is SocketException) { throw new IOException("That PC cannot be reached.", e); }
                Packet reply;
                try
                {
                    conn.Timeout = timeoutMs;
                    conn.WritePacket(header, body);
                    reply = conn.ReadPacket();
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                    conn.Dispose();
                    if (pooled && attempt == 0) continue;
                    throw new IOException("The connection to the other PC was lost.", e);
                }
                Give(port, conn);
                object ok;
                if (!reply.Header.TryGetValue("ok", out ok) || !(ok is bool) || !(bool)ok)
                {
                    object error; reply.Header.TryGetValue("error", out error);
                    throw new PeerRefused(Convert.ToString(error) == "" ? "The other PC refused the request." : Convert.ToString(error));
                }
                return reply;
            }
        }
    }
}
