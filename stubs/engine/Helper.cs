// Stand-in for the embedded AldeVel helper (the real one is a separate Go program that cannot be had here): its
// state and the commands that put it online. The identity (state/public-identity.key), the PCs it has met
// (state/public-peers.json) and the saved devices (state/saved-devices.json) live in the state folder it is given.
// The PC number comes from the identity as DeviceNumbers expects. Sharing, files, clipboard, chat and support
// invitations are in the other Helper.*.cs files; every reply is computed from this state and from the other helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AldeVelHelper
{
    sealed class PeerInfo
    {
        public string peerId, name, os;
        public int port;
    }

    sealed partial class Helper
    {
        static readonly string Version = typeof(Helper).Assembly.GetName().Version.ToString(3);
        const int HeartbeatMs = 1500;
        static readonly int[] SessionChoices = { 1, 4, 8, 0 };

        readonly object gate = new object();
        readonly string stateFolder, appFolder;
        readonly PeerLink link;
        readonly AutoResetEvent wake = new AutoResetEvent(false);

        string state = "Offline";
        bool receiving, available = true, secureAttention;
        int sessionHours = 1;
        string name = Environment.MachineName.ToLowerInvariant();
        string peerId;
        string accessState;
        string serviceKey, directoryKey;
        IPEndPoint directory;
        Rendezvous hosted;
        long lastContact, connectStarted;
        string listenerError, startError;
        readonly Dictionary<string, PeerInfo> online = new Dictionary<string, PeerInfo>();
        readonly Dictionary<string, long> lastListed = new Dictionary<string, long>();
        readonly Dictionary<string, int> lastPort = new Dictionary<string, int>();
        const long GoneMs = 15000;

        public Helper(string stateFolder, string appFolder)
        {
            this.stateFolder = stateFolder;
            this.appFolder = appFolder;
            Directory.CreateDirectory(stateFolder);
            string key = IdentityPath;
            if (File.Exists(key) && new FileInfo(key).Length == 32) peerId = PeerIdFor(File.ReadAllBytes(key));
            link = new PeerLink(HandlePeer);
            new Thread(DirectoryLoop) { IsBackground = true, Name = "directory" }.Start();
            new Thread(Maintain) { IsBackground = true, Name = "maintenance" }.Start();
        }

        string IdentityPath { get { return Path.Combine(stateFolder, "public-identity.key"); } }

        // ---- identity and PC numbers ----

        static string Hex(byte[] data)
        {
            StringBuilder text = new StringBuilder(data.Length * 2);
            foreach (byte b in data) text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return text.ToString();
        }

        /// <summary>The public PC ID of an identity seed: "public:" and 64 hex digits (the public half of the key pair).</summary>
        static string PeerIdFor(byte[] seed)
        {
            using (SHA256 sha = SHA256.Create()) return "public:" + Hex(sha.ComputeHash(Encoding.ASCII.GetBytes("aldevel-public-identity\n" + Convert.ToBase64String(seed))));
        }

        /// <summary>The 12-digit PC number of a PC ID: SHA-256 of "mbremote-device-number-v1\n"+id, first 8 bytes big-endian, mod 10^12.</summary>
        public static string NumberFor(string id)
        {
            byte[] digest;
            using (SHA256 sha = SHA256.Create()) digest = sha.ComputeHash(Encoding.UTF8.GetBytes("mbremote-device-number-v1\n" + id));
            ulong value = 0;
            for (int i = 0; i < 8; i++) value = (value << 8) | digest[i];
            return (value % 1000000000000UL).ToString("D12", CultureInfo.InvariantCulture);
        }

        static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return bytes;
        }

        static string Digits(string text)
        {
            string digits = Regex.Replace(text ?? "", "[\\s-]", "");
            if (!Regex.IsMatch(digits, "^[0-9]{12}$")) throw new IOException("Enter all 12 digits of the other PC's number.");
            return digits;
        }

        /// <summary>Creates this PC's identity on first use (under the lock).</summary>
        string EnsureIdentity()
        {
            if (peerId != null) return peerId;
            byte[] seed = RandomBytes(32);
            string temp = IdentityPath + ".tmp";
            File.WriteAllBytes(temp, seed);
            File.Move(temp, IdentityPath);
            peerId = PeerIdFor(seed);
            return peerId;
        }

        // ---- requests ----

        /// <summary>Positional requests ({command, args:[...]}) get the field names the named form of the same command uses.</summary>
        static readonly Dictionary<string, string[]> Positional = new Dictionary<string, string[]>
        {
            { "status", new[] { "available", "capturable" } }, { "support-status", new[] { "id" } }, { "chat-decline", new[] { "peerId" } },
            { "screen-approve-control", new[] { "id", "sessionHours" } },
        };

        public static Req Normalize(Dictionary<string, object> raw)
        {
            Req request = new Req(raw);
            if (request.Command == "") throw new IOException("The request has no command.");
            IList args = request.Raw("args") as IList;
            if (args != null)
            {
                string[] names;
                if (!Positional.TryGetValue(request.Command, out names)) names = new string[0];
                for (int i = 0; i < args.Count; i++) request.Set(i < names.Length ? names[i] : "arg" + i, args[i]);
            }
            return request;
        }

        public object Handle(Req r)
        {
            switch (r.Command)
            {
                case "status": return StatusWith(r);
                case "start": return Start(r);
                case "stop": return Stop();
                case "enable": return Enable();
                case "session-limit": return SessionLimit(r);
                case "identity-info": return IdentityInfo(r);
                case "resolve-number": return ResolveNumber(r);
                case "update-sign": return UpdateSign(r.Str("file"));
            }
            object reply;
            if (HandleSharing(r, out reply) || HandleFiles(r, out reply) || HandleClipboard(r, out reply) || HandleChat(r, out reply) || HandleSupport(r, out reply)) return reply;
            throw new IOException("The helper does not know the command \"" + r.Command + "\".");
        }

        /// <summary>A message from another helper (sharing, files, clipboard, chat, support).</summary>
        Packet HandlePeer(Packet packet)
        {
            Req r = new Req(Convert.ToString(packet.Header.ContainsKey("type") ? packet.Header["type"] : ""), packet.Header);
            string from = r.Str("from");
            Dictionary<string, object> data;
            if (!PeerSharing(r, packet, from, out data) && !PeerFiles(r, packet, from, out data) && !PeerClipboard(r, from, out data) && !PeerChat(r, from, out data) && !PeerSupport(r, from, out data))
                throw new IOException("Unknown peer message.");
            Dictionary<string, object> header = new Dictionary<string, object> { { "ok", true } };
            if (data != null) foreach (KeyValuePair<string, object> pair in data) header[pair.Key] = pair.Value;
            return new Packet(header, null);
        }

        /// <summary>Sends a message to another helper (never under the lock); "from" is this PC.</summary>
        Packet SendPeer(string to, Dictionary<string, object> header, byte[] body = null, int timeoutMs = 15000)
        {
            int port; string self;
            lock (gate)
            {
                PeerInfo peer;
                if (state != "Running" || (!online.TryGetValue(to ?? "", out peer) && !lastPort.ContainsKey(to ?? ""))) throw new IOException(PeerName(to) + " is offline.");
                port = peer != null ? peer.port : lastPort[to]; self = peerId;
            }
            header["from"] = self;
            return link.Send(port, header, body, timeoutMs);
        }

        string PeerName(string id)
        {
            lock (gate)
            {
                PeerInfo peer;
                if (id != null && online.TryGetValue(id, out peer) && !string.IsNullOrEmpty(peer.name)) return peer.name;
                foreach (Dictionary<string, object> known in ReadList("public-peers.json").Concat(ReadList("saved-devices.json")))
                    if ("public:" + Field(known, "key") == id && Field(known, "name") != "") return Field(known, "name");
                return "That PC";
            }
        }

        // ---- status ----

        /// <summary>A status poll; the app also says whether this helper takes incoming sessions (the installed host may own them).</summary>
        Dictionary<string, object> StatusWith(Req r)
        {
            if (r.Has("available"))
            {
                bool availableNow = r.Bool("available", true), changed;
                lock (gate) { changed = availableNow != available; available = availableNow; }
                if (changed) wake.Set();
            }
            return Status();
        }

        public Dictionary<string, object> Status()
        {
            lock (gate)
            {
                Dictionary<string, object> s = new Dictionary<string, object>
                {
                    { "state", state }, { "version", Version }, { "mode", "public" }, { "receiving", receiving }, { "requestsPaused", RequestsPaused() },
                    { "peerId", peerId }, { "name", name }, { "listenerError", listenerError ?? "" }, { "health", Health() },
                    { "peers", Peers() },
                };
                AddSharingStatus(s);
                AddFileStatus(s);
                AddClipboardStatus(s);
                s["chats"] = Chats();
                return s;
            }
        }

        /// <summary>Whether incoming requests are paused: the access state (the statePath sent in start) says anything but
        /// "active"; a missing file is active, an unreadable or oversized one paused.</summary>
        bool RequestsPaused()
        {
            if (accessState == null) return false;
            try { return File.Exists(accessState) && (new FileInfo(accessState).Length > 32 || File.ReadAllText(accessState).Trim() != "active"); }
            catch (Exception) { return true; }
        }

        string[] Health()
        {
            if (state == "Running" && lastContact > 0 && Json.Now() - lastContact > Rendezvous.ExpiryMs) return new[] { "The AldeVel connection service cannot be reached. Retrying..." };
            return new string[0];
        }

        List<object> Peers()
        {
            List<object> list = new List<object>();
            HashSet<string> seen = new HashSet<string>();
            if (peerId != null) seen.Add(peerId);
            bool checking = state != "Offline" && lastContact == 0;
            foreach (PeerInfo p in online.Values.OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase))
                if (seen.Add(p.peerId))
                    list.Add(new Dictionary<string, object> { { "peerId", p.peerId }, { "name", p.name }, { "ip", "127.0.0.1" }, { "online", true }, { "presence", "online" }, { "os", p.os } });
            foreach (Dictionary<string, object> known in ReadList("saved-devices.json").Concat(ReadList("public-peers.json")))
            {
                string key = Field(known, "key");
                if (!Regex.IsMatch(key, "^[a-f0-9]{64}$") || !seen.Add("public:" + key)) continue;
                list.Add(new Dictionary<string, object> { { "peerId", "public:" + key }, { "name", Field(known, "name") == "" ? "PC" : Field(known, "name") }, { "ip", "" }, { "online", false }, { "presence", checking ? "checking" : "offline" }, { "os", Field(known, "os") } });
            }
            return list;
        }

        static string Field(Dictionary<string, object> item, string key)
        {
            object value;
            return item != null && item.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        List<Dictionary<string, object>> ReadList(string file)
        {
            string path = Path.Combine(stateFolder, file);
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            try
            {
                if (!File.Exists(path) || new FileInfo(path).Length > 1 << 20) return list;
                IList items = Json.Serializer.DeserializeObject(File.ReadAllText(path)) as IList;
                if (items != null) foreach (object item in items) if (item is Dictionary<string, object>) list.Add((Dictionary<string, object>)item);
            }
            catch (Exception) { }
            return list;
        }

        void WriteList(string file, List<Dictionary<string, object>> list)
        {
            string path = Path.Combine(stateFolder, file), temp = path + ".tmp";
            File.WriteAllText(temp, Json.Write(list));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        /// <summary>Remembers a PC in public-peers.json (or saved-devices.json), keeping its name and OS current.</summary>
        void Remember(string file, string id, string peerName, string os, bool withNumber)
        {
            if (id == null || !Regex.IsMatch(id, "^public:[a-f0-9]{64}$")) return;
            string key = id.Substring(7);
            List<Dictionary<string, object>> list = ReadList(file);
            Dictionary<string, object> item = list.FirstOrDefault(x => Field(x, "key") == key);
            if (item != null && Field(item, "name") == (peerName ?? "") && Field(item, "os") == (os ?? "")) return;
            if (item == null) { item = new Dictionary<string, object> { { "key", key } }; list.Add(item); }
            if (withNumber) item["number"] = NumberFor(id);
            item["name"] = peerName ?? "";
            if (!string.IsNullOrEmpty(os)) item["os"] = os;
            WriteList(file, list);
        }

        // ---- going online ----

        static bool IsLoopback(string host)
        {
            IPAddress address;
            return host == "localhost" || (IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address));
        }

        /// <summary>The connection service settings the app ships beside itself (connection-service.json).</summary>
        Dictionary<string, object> ShippedSettings()
        {
            string path = Path.Combine(appFolder, "connection-service.json");
            if (!File.Exists(path)) return null;
            try { return Json.Read(File.ReadAllText(path)); }
            catch (Exception) { return null; }
        }

        /// <summary>The loopback directory that stands in for the service: the url's host:port, or the shipped settings' for a url that is not on this machine.</summary>
        IPEndPoint ServiceEndpoint(string url, out string key)
        {
            Uri uri;
            key = null;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || !IsLoopback(uri.Host))
            {
                Dictionary<string, object> shipped = ShippedSettings();
                if (shipped == null || !Uri.TryCreate(Field(shipped, "url"), UriKind.Absolute, out uri) || !IsLoopback(uri.Host))
                    throw new IOException("Connection setup is missing. Extract the complete AldeVel download including connection-service.json.");
                key = Field(shipped, "enrollmentKey");
            }
            IPAddress address = uri.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(uri.Host);
            return new IPEndPoint(address, uri.Port);
        }

        object Start(Req r)
        {
            string url = r.Str("connectionService"), key = r.Str("enrollmentKey");
            if (url == "" || key == "") throw new IOException("Connection setup is missing. Extract the complete AldeVel download including connection-service.json.");
            if (key.Length < 48 || key.Length > 128) throw new IOException("The connection service settings must contain a valid HTTPS address and enrollment key.");
            string shippedKey;
            IPEndPoint endpoint = ServiceEndpoint(url, out shippedKey);
            long? hours = r.Long("sessionHours");
            if (hours.HasValue && !SessionChoices.Contains((int)hours.Value)) throw new IOException("Choose a session length of 1, 4 or 8 hours, or permanent.");
            lock (gate)
            {
                string pcName = r.Str("pcName").Trim();
                if (pcName != "") name = pcName;
                if (hours.HasValue) sessionHours = (int)hours.Value;
                available = r.Bool("available", true);
                secureAttention = r.Bool("secureAttention", false);
                accessState = r.Str("statePath") == "" ? null : r.Str("statePath");
                EnsureIdentity();
                if (state == "Running" && directory != null && directory.Equals(endpoint) && serviceKey == key) return Status();
                directory = endpoint; serviceKey = key; directoryKey = shippedKey ?? key;
                state = "Connecting"; startError = null; listenerError = null; lastContact = 0; connectStarted = Json.Now();
                online.Clear(); lastListed.Clear(); lastPort.Clear();
            }
            wake.Set();
            long deadline = Json.Now() + 5000;
            lock (gate)
            {
                while (state == "Connecting" && startError == null && Json.Now() < deadline) Monitor.Wait(gate, 100);
                if (startError != null) { string error = startError; state = "Offline"; throw new IOException(error); }
                if (state == "Running") receiving = available;
            }
            if (State != "Running") throw new IOException("The startup connection timed out.");
            return Status();
        }

        string State { get { lock (gate) return state; } }

        object Stop()
        {
            EndEverything("The other PC went offline.");
            IPEndPoint endpoint; string self;
            lock (gate)
            {
                endpoint = directory; self = peerId;
                state = "Offline"; receiving = false; online.Clear(); lastListed.Clear(); lastPort.Clear(); lastContact = 0; listenerError = null;
            }
            Leave(endpoint, self, link.Port);
            return Status();
        }

        static void Leave(IPEndPoint endpoint, string self, int port)
        {
            if (endpoint == null || self == null) return;
            try { Rendezvous.Call(endpoint, new Dictionary<string, object> { { "op", "leave" }, { "peerId", self }, { "port", port } }); }
            catch (Exception) { }
        }

        object Enable()
        {
            lock (gate)
            {
                if (state != "Running") throw new IOException("Connect to the AldeVel service before turning on incoming connections.");
                receiving = true;
                return true;
            }
        }

        object SessionLimit(Req r)
        {
            long? value = r.Long("value");
            if (!value.HasValue || !SessionChoices.Contains((int)value.Value)) throw new IOException("Choose a session length of 1, 4 or 8 hours, or permanent.");
            lock (gate) sessionHours = (int)value.Value;
            return (int)value.Value;
        }

        object IdentityInfo(Req r)
        {
            byte[] seed;
            try { seed = Convert.FromBase64String(r.Str("seed")); }
            catch (FormatException) { throw new IOException("The PC identity is not valid."); }
            if (seed.Length != 32) throw new IOException("The PC identity is not valid.");
            return new Dictionary<string, object> { { "peerId", PeerIdFor(seed) } };
        }

        /// <summary>Signs an update service request with this PC's identity: {url, headers X-Mb-Install/Key/Time/Nonce/Signature}.</summary>
        object UpdateSign(string path)
        {
            if (!Regex.IsMatch(path, "^/[A-Za-z0-9/._-]{1,200}$")) throw new IOException("Invalid update address.");
            byte[] seed;
            lock (gate) { EnsureIdentity(); seed = File.ReadAllBytes(IdentityPath); }
            string time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture), nonce = Json.NewId();
            string signature;
            using (SHA256 sha = SHA256.Create())
            using (HMACSHA256 mac = new HMACSHA256(sha.ComputeHash(seed)))
                signature = Convert.ToBase64String(mac.ComputeHash(Encoding.UTF8.GetBytes("GET\n" + path + "\n" + time + "\n" + nonce)));
            return new Dictionary<string, object>
            {
                { "url", "https://update-service.example" + path },
                { "headers", new Dictionary<string, object> { { "X-Mb-Install", NumberFor(peerId) }, { "X-Mb-Key", peerId.Substring(7) }, { "X-Mb-Time", time }, { "X-Mb-Nonce", nonce }, { "X-Mb-Signature", signature } } },
            };
        }

        object ResolveNumber(Req r)
        {
            string wanted = Digits(r.Str("number"));
            lock (gate)
            {
                if (state != "Running") throw new IOException("Connect to the AldeVel service first.");
                if (peerId != null && NumberFor(peerId) == wanted) throw new IOException("That is this PC's number. Enter the number shown on the other PC.");
                List<Dictionary<string, object>> matches = Peers().Cast<Dictionary<string, object>>().Where(p => NumberFor((string)p["peerId"]) == wanted).ToList();
                if (matches.Count == 0) throw new IOException("No PC with that number was found. Check the number and that AldeVel is open and connected on the other PC.");
                if (matches.Count > 1) throw new IOException("More than one PC matches that number. Select the intended PC from the list instead.");
                Dictionary<string, object> match = matches[0];
                Remember("saved-devices.json", (string)match["peerId"], (string)match["name"], (string)match["os"], true);
                return match;
            }
        }

        // ---- the directory (connection service stand-in) ----

        void DirectoryLoop()
        {
            while (true)
            {
                wake.WaitOne(HeartbeatMs);
                try { Heartbeat(); }
                catch (Exception e) { Console.Error.WriteLine(e); }
            }
        }

        void Heartbeat()
        {
            Dictionary<string, object> request;
            IPEndPoint endpoint; string hostKey;
            lock (gate)
            {
                if (state == "Offline" || directory == null) return;
                endpoint = directory; hostKey = directoryKey;
                request = new Dictionary<string, object>
                {
                    { "op", "register" }, { "key", serviceKey }, { "peerId", peerId }, { "name", name }, { "os", "windows" }, { "port", link.Port }, { "available", available },
                    { "tickets", OwnedTickets() },
                };
            }
            Dictionary<string, object> reply = null; string failure = null;
            try { reply = Rendezvous.Call(endpoint, request); }
            catch (Exception e) when (e is IOException || e is System.Net.Sockets.SocketException)
            {
                Rendezvous served = Rendezvous.TryServe(endpoint, hostKey);
                if (served != null)
                {
                    hosted = served;
                    try { reply = Rendezvous.Call(endpoint, request); }
                    catch (Exception again) when (again is IOException || again is System.Net.Sockets.SocketException) { failure = again.Message; }
                }
                else failure = e.Message;
            }
            List<string> gone = new List<string>();
            lock (gate)
            {
                if (state == "Offline" || !endpoint.Equals(directory)) return;
                long now = Json.Now();
                if (reply != null && reply.ContainsKey("ok") && true.Equals(reply["ok"]))
                {
                    Dictionary<string, PeerInfo> seen = new Dictionary<string, PeerInfo>();
                    foreach (object item in (reply["peers"] as IList) ?? new object[0])
                    {
                        Dictionary<string, object> p = item as Dictionary<string, object>;
                        if (p == null) continue;
                        PeerInfo peer = new PeerInfo { peerId = Field(p, "peerId"), name = Field(p, "name"), os = Field(p, "os"), port = Convert.ToInt32(p["port"]) };
                        seen[peer.peerId] = peer;
                    }
                    // A PC missing from one list may be a slow heartbeat: it is gone once it has been missing for a while.
                    foreach (KeyValuePair<string, long> listed in lastListed) if (!seen.ContainsKey(listed.Key) && now - listed.Value > GoneMs) gone.Add(listed.Key);
                    foreach (string id in gone) { lastListed.Remove(id); lastPort.Remove(id); }
                    online.Clear();
                    foreach (PeerInfo peer in seen.Values)
                    {
                        online[peer.peerId] = peer;
                        lastListed[peer.peerId] = now; lastPort[peer.peerId] = peer.port;
                        if (!IsGuest && !TicketGuest(peer.peerId)) Remember("public-peers.json", peer.peerId, peer.name, peer.os, false);
                    }
                    lastContact = now; listenerError = null;
                    if (state == "Connecting") state = "Running";
                }
                else if (reply != null)
                {
                    string error = Field(reply, "error");
                    if (state == "Connecting") startError = error; else listenerError = error;
                    gone.AddRange(lastListed.Keys); online.Clear(); lastListed.Clear(); lastPort.Clear();
                }
                else
                {
                    if (state == "Connecting" && now - connectStarted > 4000) startError = "The network is temporarily unavailable during startup.";
                    if (lastContact > 0 && now - lastContact > Rendezvous.ExpiryMs) online.Clear();
                }
                Monitor.PulseAll(gate);
            }
            foreach (string id in gone) PeerGone(id);
        }

        /// <summary>Ends what this PC shares with, or views from, a PC that left the directory.</summary>
        void PeerGone(string id)
        {
            EndSessionsWith(id, "The other PC went offline.");
            FailTransfersWith(id, "The other PC went offline.");
        }

        void Maintain()
        {
            while (true)
            {
                Thread.Sleep(500);
                try { MaintainSharing(); }
                catch (Exception e) { Console.Error.WriteLine(e); }
            }
        }

        public void Shutdown()
        {
            EndEverything("The other PC closed AldeVel.");
            IPEndPoint endpoint; string self;
            lock (gate) { endpoint = state == "Offline" ? null : directory; self = peerId; state = "Offline"; }
            Leave(endpoint, self, link.Port);
            link.Close();
            if (hosted != null) hosted.Close();
        }

        void EndEverything(string reason)
        {
            EndSessionsWith(null, reason);
            FailTransfersWith(null, reason);
        }
    }
}
