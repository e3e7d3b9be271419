// Stand-in for the embedded AldeVel helper: support invitations. The inviting PC's helper creates a ticket with a
// 12-digit code (redeemable for 15 minutes) and an enrollment token, and lists it with the directory. The guest's
// helper finds the code through the directory (the rendezvous named by connection-service.json beside the app)
// and redeems it with the inviting helper directly; the token then lets the guest join the directory, where only
// the inviting PC sees it. Either side can end the invitation; the session lasts at most one hour.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace AldeVelHelper
{
    sealed class Ticket
    {
        public string id, code, token, guest = "";
        public long expires, ends;
        public bool active;
    }

    sealed partial class Helper
    {
        const long CodeMs = 15 * 60000L, SupportMs = 60 * 60000L;
        readonly List<Ticket> tickets = new List<Ticket>();
        Dictionary<string, object> redeemed;

        string RedeemedPath { get { return Path.Combine(stateFolder, "support-ticket.json"); } }

        Dictionary<string, object> Redeemed()
        {
            if (redeemed == null && File.Exists(RedeemedPath)) try { redeemed = Json.Read(File.ReadAllText(RedeemedPath)); } catch (Exception) { }
            return redeemed;
        }

        void SaveRedeemed(Dictionary<string, object> ticket)
        {
            redeemed = ticket;
            File.WriteAllText(RedeemedPath, Json.Write(ticket));
        }

        bool IsGuest { get { Dictionary<string, object> t = Redeemed(); return t != null && Field(t, "token") == serviceKey; } }

        bool TicketGuest(string id) { return tickets.Any(t => t.guest == id); }

        bool IsSupportOwner(string id)
        {
            Dictionary<string, object> t = Redeemed();
            return t != null && true.Equals(t["active"]) && "public:" + Field(t, "ownerKey") == id;
        }

        static bool Live(Ticket t, long now) { return t.active && now < t.ends; }

        List<object> OwnedTickets()
        {
            long now = Json.Now();
            return tickets.Where(t => Live(t, now)).Select(t => (object)new Dictionary<string, object> { { "id", t.id }, { "code", t.code }, { "token", t.token }, { "expires", t.guest == "" ? t.expires : 0 }, { "ends", t.ends } }).ToList();
        }

        Dictionary<string, object> TicketJson(Ticket t, bool forGuest)
        {
            long now = Json.Now();
            Dictionary<string, object> json = new Dictionary<string, object>
            {
                { "id", t.id }, { "code", forGuest ? "" : t.code }, { "link", forGuest ? "" : "https://downloads.example/quick-support#" + t.code },
                { "guest", t.guest == "" ? "" : NumberFor(t.guest) }, { "active", Live(t, now) && (t.guest != "" || now < t.expires) },
                { "online", t.guest != "" && online.ContainsKey(t.guest) }, { "expires", t.expires }, { "ends", t.ends },
                { "owner", NumberFor(peerId) }, { "ownerKey", peerId.Substring(7) }, { "ownerName", name },
            };
            if (forGuest) json["token"] = t.token;
            return json;
        }

        static string RandomDigits(int count)
        {
            return new string(RandomBytes(count).Select(b => (char)('0' + b % 10)).ToArray());
        }

        bool HandleSupport(Req r, out object reply)
        {
            reply = null;
            switch (r.Command)
            {
                case "support-create": reply = SupportCreate(); return true;
                case "support-status": reply = SupportStatus(r.Str("id")); return true;
                case "support-end": reply = SupportEnd(r.Str("id")); return true;
                case "support-redeem": reply = SupportRedeem(r.Str("code")); return true;
            }
            return false;
        }

        object SupportCreate()
        {
            Ticket t;
            lock (gate)
            {
                if (state != "Running") throw new IOException("Connect to the AldeVel service first.");
                long now = Json.Now();
                t = new Ticket { id = Json.NewId(), code = RandomDigits(12), token = Hex(RandomBytes(32)), expires = now + CodeMs, ends = now + CodeMs, active = true };
                tickets.Add(t);
            }
            wake.Set();
            lock (gate) return TicketJson(t, false);
        }

        object SupportStatus(string id)
        {
            lock (gate)
            {
                Ticket t = tickets.FirstOrDefault(x => x.id == id);
                if (t != null) return TicketJson(t, false);
            }
            Dictionary<string, object> mine;
            lock (gate) mine = Redeemed();
            if (mine == null || Field(mine, "id") != id) throw new IOException("That support invitation no longer exists.");
            if (true.Equals(mine["active"]))
            {
                try
                {
                    Packet reply = SendPeer("public:" + Field(mine, "ownerKey"), new Dictionary<string, object> { { "type", "support-status" }, { "id", id } }, null, 5000);
                    mine["active"] = reply.Header["active"]; mine["ends"] = reply.Header["ends"];
                }
                catch (PeerRefused) { mine["active"] = false; }
                catch (IOException) { }
                if (Convert.ToInt64(mine["ends"]) <= Json.Now()) mine["active"] = false;
                lock (gate) SaveRedeemed(mine);
            }
            return new Dictionary<string, object>(mine);
        }

        object SupportEnd(string id)
        {
            string notify = null;
            lock (gate)
            {
                Ticket t = tickets.FirstOrDefault(x => x.id == id);
                Dictionary<string, object> mine = Redeemed();
                if (t != null) { t.active = false; notify = t.guest; }
                else if (mine != null && Field(mine, "id") == id) { mine["active"] = false; SaveRedeemed(mine); notify = "public:" + Field(mine, "ownerKey"); }
                else throw new IOException("That support invitation no longer exists.");
            }
            if (!string.IsNullOrEmpty(notify)) TrySend(notify, new Dictionary<string, object> { { "type", "support-end" }, { "id", id } });
            wake.Set();
            return true;
        }

        object SupportRedeem(string code)
        {
            string digits = Digits(code);
            IPEndPoint endpoint; string self, selfName;
            lock (gate)
            {
                string unused;
                endpoint = state == "Running" && directory != null ? directory : ServiceEndpoint(null, out unused);
                self = EnsureIdentity(); selfName = name;
            }
            Dictionary<string, object> found;
            try { found = Rendezvous.Call(endpoint, new Dictionary<string, object> { { "op", "find-code" }, { "code", digits } }); }
            catch (Exception e) when (e is IOException || e is System.Net.Sockets.SocketException) { throw new IOException("The support service cannot be reached. Check the connection and try again."); }
            if (!true.Equals(found["ok"])) throw new IOException("This invitation code is not valid or has expired.");
            Packet reply;
            try { reply = link.Send(Convert.ToInt32(found["port"]), new Dictionary<string, object> { { "type", "support-redeem" }, { "code", digits }, { "from", self }, { "name", selfName } }, null); }
            catch (PeerRefused e) { throw new IOException(e.Message); }
            catch (IOException) { throw new IOException("The person who invited you cannot be reached. Ask them to keep AldeVel open."); }
            Dictionary<string, object> ticket = new Dictionary<string, object>(reply.Header);
            ticket.Remove("ok"); ticket.Remove("from");
            lock (gate) SaveRedeemed(ticket);
            return ticket;
        }

        bool PeerSupport(Req r, string from, out Dictionary<string, object> data)
        {
            data = null;
            switch (r.Command)
            {
                case "support-redeem":
                    lock (gate)
                    {
                        long now = Json.Now();
                        Ticket t = tickets.FirstOrDefault(x => x.code == r.Str("code"));
                        if (t == null || !Live(t, now) || now >= t.expires || (t.guest != "" && t.guest != from)) throw new IOException("This invitation code is not valid or has expired.");
                        t.guest = from; t.ends = now + SupportMs;
                        data = TicketJson(t, true);
                    }
                    wake.Set();
                    return true;
                case "support-status":
                    lock (gate)
                    {
                        Ticket t = tickets.FirstOrDefault(x => x.id == r.Str("id") && x.guest == from);
                        if (t == null) throw new IOException("That support invitation no longer exists.");
                        data = TicketJson(t, true);
                    }
                    return true;
                case "support-end":
                    lock (gate)
                    {
                        Ticket t = tickets.FirstOrDefault(x => x.id == r.Str("id") && x.guest == from);
                        if (t != null) t.active = false;
                        Dictionary<string, object> mine = Redeemed();
                        if (mine != null && Field(mine, "id") == r.Str("id") && "public:" + Field(mine, "ownerKey") == from) { mine["active"] = false; SaveRedeemed(mine); }
                    }
                    return true;
            }
            return false;
        }
    }
}
