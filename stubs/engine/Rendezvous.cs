// Stand-in for the AldeVel connection service (an HTTPS service that cannot be had here): a loopback directory at
// the host:port of the connection-service url. Every running helper registers with it every 1.5 s and learns the
// other helpers it may see (same enrollment key; a support guest and its inviter see each other). The first helper
// that binds the port serves the directory; when that helper exits, the next one that finds it gone takes over.
// One JSON line in, one JSON line out, per connection.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AldeVelHelper
{
    sealed class Rendezvous
    {
        sealed class Entry
        {
            public string peerId, name, os, key;
            public int port;
            public bool available;
            public long seen;
            public List<Dictionary<string, object>> tickets = new List<Dictionary<string, object>>();
        }

        public const int ExpiryMs = 6000;
        readonly TcpListener listener;
        readonly string serviceKey;
        volatile bool closed;
        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        Rendezvous(TcpListener listener, string serviceKey) { this.listener = listener; this.serviceKey = serviceKey; }

        /// <summary>Serves the directory at the endpoint, or returns null when another helper already does.</summary>
        public static Rendezvous TryServe(IPEndPoint endpoint, string serviceKey)
        {
            TcpListener listener = new TcpListener(endpoint);
            try { listener.Start(); }
            catch (SocketException) { return null; }
            Rendezvous served = new Rendezvous(listener, serviceKey);
            new Thread(() => Conn.AcceptEach(listener, () => served.closed, served.Serve)) { IsBackground = true, Name = "rendezvous" }.Start();
            return served;
        }

        public static Dictionary<string, object> Call(IPEndPoint endpoint, object request)
        {
            using (Conn conn = Conn.Open(endpoint, 3000))
            {
                conn.WriteLine(Json.Write(request));
                string line = conn.ReadLine();
                if (line == null) throw new System.IO.IOException("The connection service closed the connection.");
                return Json.Read(line);
            }
        }

        public void Close() { closed = true; listener.Stop(); }

        void Serve(TcpClient client)
        {
            using (Conn conn = new Conn(client))
            {
                try
                {
                    conn.Timeout = 5000;
                    string line = conn.ReadLine();
                    if (line == null) return;
                    Dictionary<string, object> reply;
                    try { reply = Handle(new Req(Json.Read(line))); }
                    catch (Exception e) { reply = new Dictionary<string, object> { { "ok", false }, { "error", e.Message } }; }
                    conn.WriteLine(Json.Write(reply));
                }
                catch (Exception) { }
            }
        }

        static bool Live(Dictionary<string, object> ticket, long now)
        {
            object ends; ticket.TryGetValue("ends", out ends);
            return ends != null && Convert.ToInt64(ends) > now;
        }

        bool IsTicketKey(string key, long now, out Entry owner)
        {
            owner = null;
            foreach (Entry e in entries.Values)
                foreach (Dictionary<string, object> t in e.tickets)
                    if (Live(t, now) && (t["token"] as string) == key) { owner = e; return true; }
            return false;
        }

        bool Visible(Entry a, Entry b, long now)
        {
            if (a.key == serviceKey && b.key == serviceKey) return true;
            Entry owner;
            if (IsTicketKey(a.key, now, out owner) && owner == b) return true;
            if (IsTicketKey(b.key, now, out owner) && owner == a) return true;
            return false;
        }

        Dictionary<string, object> Handle(Req request)
        {
            long now = Json.Now();
            lock (entries)
            {
                List<string> old = new List<string>();
                foreach (KeyValuePair<string, Entry> e in entries) if (now - e.Value.seen > ExpiryMs) old.Add(e.Key);
                foreach (string id in old) entries.Remove(id);
                string op = request.Str("op");
                if (op == "register")
                {
                    string key = request.Str("key"), peerId = request.Str("peerId");
                    Entry owner;
                    if (string.IsNullOrEmpty(peerId)) throw new System.IO.IOException("The PC identity is missing.");
                    if (key != serviceKey && !IsTicketKey(key, now, out owner))
                        return new Dictionary<string, object> { { "ok", false }, { "refused", true }, { "error", "The connection service refused this PC's enrollment key." } };
                    // One PC may run two helpers with one identity (the portable app and the installed host): the one that takes incoming sessions is listed.
                    int port = (int)(request.Long("port") ?? 0);
                    Entry entry;
                    if (!entries.TryGetValue(peerId + "@" + port, out entry)) entries[peerId + "@" + port] = entry = new Entry { peerId = peerId, port = port };
                    entry.name = request.Str("name"); entry.os = request.Str("os"); entry.key = key;
                    entry.available = request.Bool("available", true); entry.seen = now;
                    entry.tickets = request.List("tickets");
                    Dictionary<string, Entry> listed = new Dictionary<string, Entry>();
                    foreach (Entry e in entries.Values)
                    {
                        Entry other;
                        if (e.peerId == peerId || !Visible(entry, e, now)) continue;
                        if (!listed.TryGetValue(e.peerId, out other) || (e.available && !other.available) || (e.available == other.available && e.seen > other.seen)) listed[e.peerId] = e;
                    }
                    List<object> peers = new List<object>();
                    foreach (Entry e in listed.Values)
                        peers.Add(new Dictionary<string, object> { { "peerId", e.peerId }, { "name", e.name }, { "os", e.os }, { "port", e.port } });
                    return new Dictionary<string, object> { { "ok", true }, { "peers", peers } };
                }
                if (op == "leave")
                {
                    entries.Remove(request.Str("peerId") + "@" + request.Long("port"));
                    return new Dictionary<string, object> { { "ok", true } };
                }
                if (op == "find-code")
                {
                    string code = request.Str("code");
                    foreach (Entry e in entries.Values)
                        foreach (Dictionary<string, object> t in e.tickets)
                            if (Live(t, now) && (t["code"] as string) == code && Convert.ToInt64(t["expires"]) > now)
                                return new Dictionary<string, object> { { "ok", true }, { "peerId", e.peerId }, { "name", e.name }, { "port", e.port }, { "id", t["id"] } };
                    return new Dictionary<string, object> { { "ok", false }, { "error", "That support code is not valid or has expired. Ask for a new code." } };
                }
                throw new System.IO.IOException("Unknown directory request.");
            }
        }
    }
}
