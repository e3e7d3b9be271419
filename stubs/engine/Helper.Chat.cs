// Stand-in for the embedded AldeVel helper: chat between PCs. One conversation per PC on each side; a message is
// delivered to the other PC's helper and appended on both sides (the receiver counts it as received). A first
// message from a PC waits for approval (pending) unless the chat permissions beside the access state say to allow
// or block it; a declined chat refuses further messages until it is opened again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AldeVelHelper
{
    sealed class Conversation
    {
        public string peerId, name;
        public bool pending, declined, blocked;
        public int received;
        public ulong revision;
        public long last;
        public readonly List<Dictionary<string, object>> messages = new List<Dictionary<string, object>>();

        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "peerId", peerId }, { "name", name }, { "pending", pending }, { "declined", declined }, { "received", received },
                { "revision", revision }, { "messages", messages.Select(m => (object)new Dictionary<string, object>(m)).ToList() },
            };
        }
    }

    sealed partial class Helper
    {
        const int MaxChatText = 16 * 1024;
        readonly Dictionary<string, Conversation> conversations = new Dictionary<string, Conversation>();

        List<object> Chats()
        {
            return conversations.Values.OrderByDescending(c => c.last).Select(c => (object)c.ToJson()).ToList();
        }

        Conversation ChatWith(string id)
        {
            Conversation c;
            if (!conversations.TryGetValue(id, out c)) conversations[id] = c = new Conversation { peerId = id, name = PeerName(id), last = Json.Now() };
            return c;
        }

        /// <summary>The chat permission for a PC from chat-access.json beside the access state: 0 ask, 1 allow, 2 block.</summary>
        int ChatMode(string id)
        {
            if (accessState == null) return 0;
            string path = Path.Combine(Path.GetDirectoryName(accessState), "chat-access.json");
            try
            {
                if (!File.Exists(path)) return 0;
                Dictionary<string, object> modes = Json.Read(File.ReadAllText(path));
                object mode;
                return modes.TryGetValue(id, out mode) ? Convert.ToInt32(mode) : 0;
            }
            catch (Exception) { return 2; }
        }

        bool HandleChat(Req r, out object reply)
        {
            reply = null;
            string id = r.PeerId("peerId");
            switch (r.Command)
            {
                case "chat-exchange": reply = ChatExchange(id, r.Str("text"), r.Bool("open", false)); return true;
                case "chat-read":
                    lock (gate)
                    {
                        Conversation c;
                        long revision = r.Long("revision") ?? long.MaxValue;
                        if (conversations.TryGetValue(id, out c) && (ulong)Math.Max(0, revision) >= c.revision) c.received = 0;
                    }
                    reply = true; return true;
                case "chat-decline":
                    lock (gate) { Conversation c = ChatWith(id); c.declined = c.blocked = true; c.pending = false; c.revision++; }
                    TrySend(id, new Dictionary<string, object> { { "type", "chat-declined" } });
                    lock (gate) reply = Chats();
                    return true;
                case "chat-close": reply = true; return true;
            }
            return false;
        }

        object ChatExchange(string id, string text, bool open)
        {
            if (id == "") throw new IOException("Choose the PC to chat with.");
            if (text.Length > MaxChatText) throw new IOException("The message is too long.");
            string peerName;
            lock (gate)
            {
                if (id == peerId) throw new IOException("That is this PC. Choose another PC.");
                Conversation c = ChatWith(id);
                if (open || text != "") { if (c.pending || c.declined) c.revision++; c.pending = c.declined = c.blocked = false; }
                peerName = c.name;
                if (text == "") return Chats();
            }
            try { SendPeer(id, new Dictionary<string, object> { { "type", "chat" }, { "text", text }, { "name", name } }); }
            catch (PeerRefused)
            {
                lock (gate) { Conversation c = ChatWith(id); c.declined = true; c.revision++; }
                throw new IOException(peerName + " declined the chat.");
            }
            catch (IOException) { throw new IOException(peerName + " is offline."); }
            lock (gate)
            {
                Conversation c = ChatWith(id);
                c.messages.Add(new Dictionary<string, object> { { "incoming", false }, { "text", text }, { "at", DateTimeOffset.UtcNow.ToUnixTimeSeconds() } });
                c.revision++; c.last = Json.Now();
                return Chats();
            }
        }

        bool PeerChat(Req r, string from, out Dictionary<string, object> data)
        {
            data = null;
            switch (r.Command)
            {
                case "chat":
                    lock (gate)
                    {
                        Conversation c;
                        bool known = conversations.TryGetValue(from, out c);
                        int mode = ChatMode(from);
                        if (mode == 2 || (known && c.blocked)) throw new IOException(name + " declined the chat.");
                        c = ChatWith(from);
                        if (r.Str("name") != "") c.name = r.Str("name");
                        if (!known) c.pending = mode != 1;
                        c.declined = false;
                        c.messages.Add(new Dictionary<string, object> { { "incoming", true }, { "text", r.Str("text") }, { "at", DateTimeOffset.UtcNow.ToUnixTimeSeconds() } });
                        c.received++; c.revision++; c.last = Json.Now();
                    }
                    return true;
                case "chat-declined":
                    lock (gate) { Conversation c = ChatWith(from); c.declined = true; c.revision++; }
                    return true;
            }
            return false;
        }
    }
}
