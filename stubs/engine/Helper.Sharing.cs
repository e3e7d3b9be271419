// Stand-in for the embedded AldeVel helper: screen sharing between two PCs. The viewer's helper asks the host's
// helper for a session (Snapshot.pending there); the host approves or declines it, publishes frames, a display list
// and control grants, and the host's helper pushes every change to the viewer's helper, which answers the viewer
// window's frame reads (tile payloads cumulative since the sequence the viewer shows). Control requests, input
// batches, quality and display choices travel back from the viewer to the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace AldeVelHelper
{
    sealed class ControlGrant
    {
        public bool allowed, secureAttention;
        public string epoch = "", requested, reason = "";
        public long revision;

        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "allowed", allowed }, { "epoch", allowed ? epoch : "" }, { "revision", revision }, { "requested", requested },
                { "reason", reason }, { "windowsKeys", allowed }, { "secureAttention", allowed && secureAttention },
            };
        }
    }

    /// <summary>A session this PC shares (or is asked to share), on the host's helper.</summary>
    sealed class HostSession
    {
        public string id, viewerId, viewerName, changeId, changeToken, current = "", quality = "high", clipboardOffer = "";
        public bool quick, approved;
        public long created, expires, published, displaySequence, rev, lastSeen, lastPoll;
        public readonly ControlGrant control = new ControlGrant();
        public List<object> displays = new List<object>();
        public readonly List<object> input = new List<object>();
    }

    /// <summary>The session this PC views, on the viewer's helper.</summary>
    sealed class ViewSession
    {
        public string id, hostId, hostName, state = "Waiting", error = "", quality = "high", clipboardOffer = "", cursor = "arrow";
        public bool tiled;
        public int width, height;
        public long sequence, resetSequence, rev, lastSeen;
        public Dictionary<string, object> control = new ControlGrant().ToJson();
        public Dictionary<string, object> displays = new Dictionary<string, object>();
        public readonly SortedDictionary<int, byte[]> tiles = new SortedDictionary<int, byte[]>();
        public readonly Dictionary<int, long> tileSequence = new Dictionary<int, long>();
        public byte[] image = new byte[0];
    }

    sealed partial class Helper
    {
        const long PendingMs = 120000, PingMs = 2000, PollGraceMs = 3000, PollTimeoutMs = 2000;
        static readonly string[] Qualities = { "high", "balanced" };
        HostSession pending, sharing;
        string endedSession, endedReason; // the last session its viewer left, and the reason the viewer gave
        ViewSession viewing;

        void AddSharingStatus(Dictionary<string, object> s)
        {
            s["pending"] = pending == null ? null : ScreenInfo(pending);
            s["sharing"] = sharing == null ? null : ScreenInfo(sharing);
            s["viewing"] = viewing == null ? null : ViewInfo(viewing);
        }

        Dictionary<string, object> ScreenInfo(HostSession h)
        {
            return new Dictionary<string, object>
            {
                { "id", h.id }, { "peer", h.viewerName }, { "peerId", h.viewerId }, { "quick", h.quick }, { "control", h.control.ToJson() }, { "quality", h.quality },
                { "displayChange", h.changeId == null ? null : new Dictionary<string, object> { { "id", h.changeId }, { "token", h.changeToken } } },
            };
        }

        static Dictionary<string, object> ViewInfo(ViewSession v)
        {
            bool allowed = true.Equals(v.control.ContainsKey("allowed") ? v.control["allowed"] : false);
            string reason = Convert.ToString(v.control.ContainsKey("reason") ? v.control["reason"] : "");
            return new Dictionary<string, object>
            {
                { "state", v.state }, { "error", v.error }, { "peer", v.hostName }, { "peerId", v.hostId }, { "width", v.width }, { "height", v.height },
                { "sequence", v.sequence }, { "control", v.control }, { "controlError", !allowed && reason != "Control connection resumed." ? reason : "" },
                { "quality", v.quality }, { "transport", "direct" }, { "clipboardOffer", v.clipboardOffer }, { "cursor", v.cursor }, { "tiles", null },
            };
        }

        static Dictionary<string, object> IdleView()
        {
            return new Dictionary<string, object> { { "state", "Idle" }, { "error", "" }, { "sequence", 0L }, { "width", 0 }, { "height", 0 }, { "transport", "direct" }, { "tiles", null }, { "control", new ControlGrant().ToJson() } };
        }

        Dictionary<string, object> DisplayList(HostSession h)
        {
            return new Dictionary<string, object>
            {
                { "protocol", "aldevel-displays-v1" }, { "displays", h.displays }, { "current", h.current },
                { "pending", h.changeId != null }, { "sequence", h.displaySequence }, { "epoch", h.control.allowed ? h.control.epoch : "" },
            };
        }

        bool HandleSharing(Req r, out object reply)
        {
            reply = null;
            switch (r.Command)
            {
                case "connect": reply = Connect(r.PeerId("peer")); return true;
                case "view-stop": reply = ViewStop(); return true;
                case "view-quality": reply = ViewQuality(r.Str("value")); return true;
                case "view-control-request": reply = ToHost("control-request", new Dictionary<string, object> { { "requestId", Json.NewId() } }); return true;
                case "view-control-stop": reply = ToHost("control-stop", new Dictionary<string, object> { { "reason", r.Str("reason") == "" ? "The viewer stopped control." : r.Str("reason") } }); return true;
                case "view-input": reply = ViewInput(r); return true;
                case "view-displays": lock (gate) { reply = viewing == null ? EmptyDisplays() : viewing.displays; } return true;
                case "view-display": reply = ViewDisplay(r.Str("id")); return true;
                case "view-frame": reply = ViewFrameJson(); return true;
                case "screen-approve": case "screen-approve-control":
                    reply = Approve(r.Str("id"), r.Long("sessionHours"), r.Command == "screen-approve-control"); return true;
                case "screen-deny": reply = Deny(r.Str("id")); return true;
                case "screen-stop": EndHost(null, "The other PC stopped sharing."); reply = Status(); return true;
                case "screen-displays": reply = ScreenDisplays(r); return true;
                case "screen-display-ready": reply = DisplayReady(r.Str("id"), r.Str("token")); return true;
                case "control-approve": reply = ControlApprove(r.Str("id", "peer"), r.Str("requestId")); return true;
                case "control-revoke": case "control-stop":
                    reply = ControlEnd(r.Str("id", "peer"), r.Str("reason", "message") == "" ? "Control stopped on the shared PC." : r.Str("reason", "message"), false); return true;
                case "control-decline":
                    reply = ControlEnd(r.Str("id"), "The other PC declined control.", true); return true;
                case "control-poll": reply = ControlPoll(r.Str("id"), r.Str("epoch")); return true;
                case "trusted-revoked": reply = TrustRevoked(r.PeerId("peerId")); return true;
            }
            return false;
        }

        static Dictionary<string, object> EmptyDisplays()
        {
            return new Dictionary<string, object> { { "displays", new object[0] }, { "current", "" }, { "pending", false }, { "sequence", 0L }, { "epoch", "" } };
        }

        // ---- viewer side ----

        object Connect(string host)
        {
            if (host == "") throw new IOException("Choose the PC to connect to.");
            ViewSession old;
            lock (gate)
            {
                if (state != "Running") throw new IOException("Connect to the AldeVel service first.");
                if (host == peerId) throw new IOException("That is this PC. Choose another PC.");
                if (!online.ContainsKey(host)) { wake.Set(); long until = Json.Now() + 3000; while (!online.ContainsKey(host) && Json.Now() < until) Monitor.Wait(gate, 100); }
                if (!online.ContainsKey(host)) throw new IOException(PeerName(host) + " is offline. Open AldeVel on it, then try again.");
                old = viewing; viewing = null;
            }
            if (old != null && old.state != "Ended") TrySend(old.hostId, new Dictionary<string, object> { { "type", "view-stop" }, { "session", old.id }, { "reason", "The viewer disconnected." } });
            ViewSession v = new ViewSession { id = Json.NewId(), hostId = host, hostName = PeerName(host), lastSeen = Json.Now() };
            lock (gate) viewing = v;
            try { SendPeer(host, new Dictionary<string, object> { { "type", "view-request" }, { "session", v.id }, { "name", name } }); }
            catch (IOException) { lock (gate) if (viewing == v) viewing = null; throw; }
            lock (gate) return ViewInfo(v);
        }

        object ViewStop()
        {
            ViewSession v;
            lock (gate) { v = viewing; viewing = null; }
            if (v == null) return IdleView();
            if (v.state != "Ended") TrySend(v.hostId, new Dictionary<string, object> { { "type", "view-stop" }, { "session", v.id }, { "reason", "The viewer disconnected." } });
            lock (gate) { v.state = "Ended"; return ViewInfo(v); }
        }

        /// <summary>Sends a viewer request to the host of the current session and returns the view as it stands afterwards.</summary>
        object ToHost(string type, Dictionary<string, object> fields)
        {
            ViewSession v;
            lock (gate)
            {
                v = viewing;
                if (v == null || v.state == "Ended") throw new IOException("There is no screen-sharing session.");
            }
            fields["type"] = type; fields["session"] = v.id;
            Packet reply = SendPeer(v.hostId, fields);
            lock (gate)
            {
                if (reply.Header.ContainsKey("view")) ApplyViewState(v, reply.Header["view"] as Dictionary<string, object>);
                return ViewInfo(v);
            }
        }

        object ViewQuality(string value)
        {
            if (!Qualities.Contains(value)) throw new IOException("Choose a picture quality the viewer offers.");
            return ToHost("quality", new Dictionary<string, object> { { "value", value } });
        }

        object ViewInput(Req r)
        {
            string token = r.Str("token");
            ViewSession v;
            lock (gate)
            {
                v = viewing;
                if (v == null || v.state == "Ended" || !true.Equals(v.control["allowed"]) || (string)v.control["epoch"] != token)
                    throw new IOException("The control session changed.");
            }
            IList batch = r.Raw("batch") as IList ?? new object[0];
            if (batch.Count > 1000) throw new IOException("Too many input events at once.");
            SendPeer(v.hostId, new Dictionary<string, object> { { "type", "input" }, { "session", v.id }, { "epoch", token }, { "events", batch } }, null, 5000);
            return true;
        }

        object ViewDisplay(string id)
        {
            lock (gate)
            {
                if (viewing == null || viewing.state == "Ended") throw new IOException("There is no screen-sharing session.");
                IList displays = viewing.displays.ContainsKey("displays") ? viewing.displays["displays"] as IList : null;
                if (displays == null || !displays.Cast<object>().Any(d => Field(d as Dictionary<string, object>, "id") == id)) throw new IOException("That screen is not available on the other PC.");
            }
            ToHost("display-select", new Dictionary<string, object> { { "display", id } });
            lock (gate) return viewing == null ? EmptyDisplays() : viewing.displays;
        }

        /// <summary>The newest frame for a viewer showing `since`: cumulative tiles since then, or only the view state when nothing is newer.</summary>
        public Dictionary<string, object> ReadViewFrame(long since, out byte[] image)
        {
            lock (gate)
            {
                image = new byte[0];
                ViewSession v = viewing;
                if (v == null) return IdleView();
                Dictionary<string, object> info = ViewInfo(v);
                if (v.sequence <= since || v.state == "Ended") return info;
                if (!v.tiled) { image = v.image; return info; }
                bool all = since < v.resetSequence;
                List<object> parts = new List<object>();
                using (MemoryStream payload = new MemoryStream())
                {
                    foreach (KeyValuePair<int, byte[]> tile in v.tiles)
                    {
                        if (!all && v.tileSequence[tile.Key] <= since) continue;
                        parts.Add(new Dictionary<string, object> { { "i", tile.Key }, { "n", tile.Value.Length } });
                        payload.Write(tile.Value, 0, tile.Value.Length);
                    }
                    image = payload.ToArray();
                }
                info["tiles"] = new Dictionary<string, object> { { "parts", parts } };
                return info;
            }
        }

        object ViewFrameJson()
        {
            byte[] image;
            Dictionary<string, object> info = ReadViewFrame(0, out image);
            bool tiled = info["tiles"] != null;
            if (tiled) info["tiles"] = null;
            return new Dictionary<string, object> { { "info", info }, { "image", tiled ? "" : Convert.ToBase64String(image) } };
        }

        void ApplyViewState(ViewSession v, Dictionary<string, object> m)
        {
            if (m == null) return;
            long rev = Convert.ToInt64(m["rev"]);
            if (rev <= v.rev) return;
            v.rev = rev; v.lastSeen = Json.Now();
            string hostState = Field(m, "state");
            if (hostState == "Ended") { v.state = "Ended"; v.error = Field(m, "error"); }
            else if (v.state != "Ended" && v.state != "Active") v.state = hostState == "Active" && v.sequence == 0 ? "Connecting" : hostState;
            v.control = m["control"] as Dictionary<string, object> ?? v.control;
            v.quality = Field(m, "quality");
            v.displays = m["displays"] as Dictionary<string, object> ?? v.displays;
            v.clipboardOffer = Field(m, "clipboardOffer");
            if (Field(m, "name") != "") v.hostName = Field(m, "name");
        }

        // ---- host side ----

        Dictionary<string, object> ViewState(HostSession h, string ended)
        {
            return new Dictionary<string, object>
            {
                { "rev", ++h.rev }, { "state", ended != null ? "Ended" : !h.approved ? "Waiting" : h.published > 0 ? "Active" : "Connecting" },
                { "error", ended ?? "" }, { "control", h.control.ToJson() }, { "quality", h.quality }, { "displays", DisplayList(h) },
                { "clipboardOffer", h.clipboardOffer }, { "name", name },
            };
        }

        /// <summary>Pushes the host session's state to its viewer; a viewer that cannot be reached ends the session.</summary>
        void SyncViewer(HostSession h)
        {
            Dictionary<string, object> message;
            lock (gate)
            {
                if (h != sharing && h != pending) return;
                message = ViewState(h, null);
            }
            message["type"] = "view-state"; message["session"] = h.id;
            try { SendPeer(h.viewerId, message); }
            catch (IOException) { EndHost(h.id, null); }
        }

        HostSession Session(string id, bool approvedOnly)
        {
            HostSession h = sharing;
            if (h != null && (id == "" || id == h.id || id == h.viewerId)) return h;
            if (!approvedOnly && pending != null && (id == "" || id == pending.id)) return pending;
            throw new IOException("That screen-sharing session has ended.");
        }

        object Approve(string id, long? hours, bool control)
        {
            HostSession h, old = null;
            lock (gate)
            {
                h = pending;
                if (h == null || (id != "" && id != h.id)) throw new IOException("That connection request has expired.");
                if (hours.HasValue && !SessionChoices.Contains((int)hours.Value)) throw new IOException("Choose a session length of 1, 4 or 8 hours, or permanent.");
                int length = hours.HasValue ? (int)hours.Value : sessionHours;
                pending = null;
                if (sharing != null) old = sharing;
                sharing = h;
                h.approved = true; h.created = Json.Now(); h.lastSeen = h.created;
                h.expires = length == 0 ? 0 : h.created + length * 3600000L;
                if (control) Grant(h);
            }
            if (old != null) NotifyEnded(old, "Another viewer was allowed on the shared PC.");
            SyncViewer(h);
            return Status();
        }

        static void Grant(HostSession h)
        {
            h.control.allowed = true; h.control.epoch = Json.NewId(); h.control.revision++; h.control.requested = null; h.control.reason = "";
            h.input.Clear();
            h.lastPoll = Json.Now() + PollGraceMs;
        }

        static void Revoke(HostSession h, string reason)
        {
            h.control.allowed = false; h.control.epoch = ""; h.control.requested = null; h.control.reason = reason; h.control.revision++;
            h.input.Clear();
        }

        object Deny(string id)
        {
            HostSession h;
            lock (gate)
            {
                h = pending;
                if (h == null || (id != "" && id != h.id)) return Status();
                pending = null;
            }
            NotifyEnded(h, "The other PC declined the request.");
            return Status();
        }

        /// <summary>Ends the host session with that id (or every one, for null), telling the viewer why unless reason is null.</summary>
        void EndHost(string id, string reason)
        {
            List<HostSession> ended = new List<HostSession>();
            lock (gate)
            {
                if (sharing != null && (id == null || sharing.id == id)) { ended.Add(sharing); sharing = null; }
                if (pending != null && (id == null || pending.id == id)) { ended.Add(pending); pending = null; }
            }
            if (reason != null) foreach (HostSession h in ended) NotifyEnded(h, reason);
        }

        void NotifyEnded(HostSession h, string reason)
        {
            Dictionary<string, object> message;
            lock (gate) message = ViewState(h, reason);
            message["type"] = "view-state"; message["session"] = h.id;
            TrySend(h.viewerId, message);
        }

        void TrySend(string to, Dictionary<string, object> message)
        {
            try { SendPeer(to, message, null, 5000); }
            catch (IOException) { }
        }

        /// <summary>One frame from the host's capture (binary channel): kept as the session's newest frame and pushed to the viewer.</summary>
        public object PublishFrame(Req r, Packet frame)
        {
            string session = r.Str("session");
            Req meta = new Req(frame.Header);
            byte[] image = frame.Body;
            HostSession h;
            Dictionary<string, object> message;
            lock (gate)
            {
                h = sharing;
                if (h == null || session == "" || session != h.id) throw new IOException(session == endedSession && endedReason != "" ? endedReason : "That screen-sharing session is not approved.");
                int width = (int)(meta.Long("width") ?? 0), height = (int)(meta.Long("height") ?? 0);
                if (width < 1 || height < 1 || width > 16384 || height > 16384) throw new IOException("The screen image has an invalid size.");
                h.published++;
                message = new Dictionary<string, object>
                {
                    { "type", "frame" }, { "session", h.id }, { "sequence", h.published }, { "width", width }, { "height", height },
                    { "tiles", meta.Map("tiles") }, { "cursor", meta.Str("cursor") }, { "quality", h.quality },
                    { "view", ViewState(h, null) },
                };
            }
            try { SendPeer(h.viewerId, message, image, 30000); }
            catch (IOException e)
            {
                EndHost(h.id, null);
                throw new IOException("The viewer disconnected: " + e.Message);
            }
            return h.published;
        }

        object ScreenDisplays(Req r)
        {
            HostSession h;
            lock (gate)
            {
                h = Session(r.Str("id"), true);
                List<object> list = new List<object>();
                foreach (Dictionary<string, object> d in r.List("displays"))
                    list.Add(new Dictionary<string, object> { { "id", Field(d, "id") }, { "name", Field(d, "name") }, { "x", d.ContainsKey("x") ? d["x"] : 0 }, { "y", d.ContainsKey("y") ? d["y"] : 0 }, { "width", d.ContainsKey("width") ? d["width"] : 0 }, { "height", d.ContainsKey("height") ? d["height"] : 0 }, { "primary", true.Equals(d.ContainsKey("primary") ? d["primary"] : false) } });
                h.displays = list;
                string current = r.Str("displayId");
                if (current != "" && h.changeId == null) h.current = current;
            }
            SyncViewer(h);
            return true;
        }

        object DisplayReady(string id, string token)
        {
            HostSession h;
            lock (gate)
            {
                h = Session(id, true);
                if (h.changeId == null || token != h.changeToken) throw new IOException("That screen change is no longer pending.");
                h.current = h.changeId; h.changeId = h.changeToken = null;
                h.displaySequence = h.published;
                if (h.control.allowed) { h.control.epoch = Json.NewId(); h.control.revision++; h.control.reason = ""; h.input.Clear(); }
            }
            SyncViewer(h);
            return Status();
        }

        object ControlApprove(string id, string requestId)
        {
            HostSession h;
            lock (gate)
            {
                h = Session(id, true);
                if (string.IsNullOrEmpty(h.control.requested) || (requestId != "" && requestId != h.control.requested)) throw new IOException("That control request has expired.");
                Grant(h);
            }
            SyncViewer(h);
            return Status();
        }

        object ControlEnd(string id, string reason, bool declineOnly)
        {
            HostSession h;
            lock (gate)
            {
                h = sharing;
                if (h == null || (id != "" && id != h.id && id != h.viewerId)) return Status();
                if (declineOnly && h.control.allowed) return Status();
                Revoke(h, reason);
            }
            SyncViewer(h);
            return Status();
        }

        object TrustRevoked(string viewer)
        {
            string id;
            lock (gate) { if (sharing == null || (viewer != "" && viewer != sharing.viewerId)) return true; id = sharing.id; }
            EndHost(id, "This PC is no longer trusted on the shared PC.");
            return true;
        }

        /// <summary>The host's input pump: waits up to 200 ms for events; each poll also keeps the control grant alive.</summary>
        object ControlPoll(string id, string epoch)
        {
            lock (gate)
            {
                HostSession h = sharing;
                if (h == null || (id != "" && id != h.id))
                    return new Dictionary<string, object> { { "allowed", false }, { "switching", false }, { "epoch", "" }, { "reason", "Screen sharing ended." }, { "events", new object[0] } };
                long until = Json.Now() + 200;
                while (h == sharing && h.input.Count == 0 && h.control.allowed && h.control.epoch == epoch && Json.Now() < until) Monitor.Wait(gate, (int)Math.Max(1, until - Json.Now()));
                h.lastPoll = Math.Max(h.lastPoll, Json.Now());
                bool switching = h.changeId != null;
                object[] events = new object[0];
                if (h.control.allowed && !switching && epoch == h.control.epoch) { events = h.input.ToArray(); h.input.Clear(); }
                return new Dictionary<string, object> { { "allowed", h.control.allowed && !switching }, { "switching", switching }, { "epoch", h.control.epoch }, { "reason", h.control.reason }, { "events", events } };
            }
        }

        // ---- messages from the other helper ----

        bool PeerSharing(Req r, Packet packet, string from, out Dictionary<string, object> data)
        {
            data = null;
            string session = r.Str("session");
            switch (r.Command)
            {
                case "view-request": ViewRequest(session, from, r.Str("name")); return true;
                case "view-state":
                    lock (gate)
                    {
                        if (viewing == null || viewing.id != session || viewing.hostId != from) throw new IOException("That screen-sharing session has ended.");
                        ApplyViewState(viewing, r.Raw("rev") == null ? null : ToMap(r));
                    }
                    return true;
                case "frame": ReceiveFrame(r, packet.Body, from); return true;
                case "ping":
                    lock (gate)
                    {
                        bool known = r.Str("role") == "viewer"
                            ? (sharing != null && sharing.id == session && sharing.viewerId == from) || (pending != null && pending.id == session && pending.viewerId == from)
                            : viewing != null && viewing.id == session && viewing.hostId == from;
                        if (!known) throw new IOException("That screen-sharing session has ended.");
                    }
                    return true;
            }
            if (!new[] { "view-stop", "quality", "control-request", "control-stop", "input", "display-select" }.Contains(r.Command)) return false;
            HostSession h;
            lock (gate)
            {
                h = sharing != null && sharing.id == session ? sharing : pending != null && pending.id == session ? pending : null;
                if (h == null || h.viewerId != from) { if (r.Command == "view-stop") return true; throw new IOException("That screen-sharing session has ended."); }
                h.lastSeen = Json.Now();
            }
            switch (r.Command)
            {
                case "view-stop": lock (gate) { endedSession = h.id; endedReason = r.Str("reason"); } EndHost(h.id, null); return true;
                case "quality":
                    lock (gate) h.quality = r.Str("value");
                    break;
                case "control-request":
                    lock (gate)
                    {
                        if (!h.approved) throw new IOException("The other PC has not allowed viewing yet.");
                        if (h.control.allowed) throw new IOException("Control is already allowed.");
                        h.control.requested = r.Str("requestId"); h.control.reason = "";
                    }
                    break;
                case "control-stop":
                    lock (gate)
                    {
                        if (!h.control.allowed && h.control.requested == null) break;
                        Revoke(h, r.Str("reason"));
                    }
                    break;
                case "input":
                    lock (gate)
                    {
                        if (!h.control.allowed || r.Str("epoch") != h.control.epoch) throw new IOException("The control session changed.");
                        foreach (object e in (r.Raw("events") as IList) ?? new object[0]) h.input.Add(e);
                        if (h.input.Count > 5000) h.input.RemoveRange(0, h.input.Count - 5000);
                        Monitor.PulseAll(gate);
                    }
                    return true;
                case "display-select":
                    lock (gate)
                    {
                        string display = r.Str("display");
                        if (!h.displays.Any(d => Field(d as Dictionary<string, object>, "id") == display)) throw new IOException("That screen is not available on the other PC.");
                        if (display != h.current || h.changeId != null) { h.changeId = display; h.changeToken = Json.NewId(); }
                    }
                    break;
            }
            lock (gate) data = new Dictionary<string, object> { { "view", ViewState(h, null) } };
            return true;
        }

        static Dictionary<string, object> ToMap(Req r)
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            foreach (string key in new[] { "rev", "state", "error", "control", "quality", "displays", "clipboardOffer", "name" }) map[key] = r.Raw(key);
            return map;
        }

        void ViewRequest(string session, string from, string viewerName)
        {
            lock (gate)
            {
                if (state != "Running") throw new IOException("That PC is offline.");
                if (!available || RequestsPaused()) throw new IOException("That PC is not taking screen-sharing requests right now.");
                if (from == null || !online.ContainsKey(from)) throw new IOException("The other PC does not know this PC yet. Try again in a moment.");
                if (pending != null && pending.viewerId != from) throw new IOException(PeerName(from) + " cannot connect now: the other PC is answering another request.");
                if (sharing != null && sharing.viewerId != from) throw new IOException("The other PC is already sharing its screen with someone else.");
                pending = new HostSession { id = session, viewerId = from, viewerName = viewerName == "" ? PeerName(from) : viewerName, created = Json.Now(), lastSeen = Json.Now(), quick = IsSupportOwner(from) || KnownPc(from) };
                pending.control.secureAttention = secureAttention;
            }
        }

        /// <summary>A PC this one has saved (saved-devices.json) or trusts (the app's trusted-pcs.json beside the state folder)
        /// is offered as one view-and-control request (pending.quick); a new PC asks for viewing first.</summary>
        bool KnownPc(string id)
        {
            return ReadList("saved-devices.json").Any(x => "public:" + Field(x, "key") == id)
                || ReadList(Path.Combine("..", "trusted-pcs.json")).Any(x => Field(x, "peerId") == id);
        }

        void ReceiveFrame(Req r, byte[] body, string from)
        {
            lock (gate)
            {
                ViewSession v = viewing;
                if (v == null || v.id != r.Str("session") || v.hostId != from || v.state == "Ended") throw new IOException("The viewer is no longer open.");
                ApplyViewState(v, r.Raw("view") as Dictionary<string, object>);
                long sequence = r.Long("sequence") ?? 0;
                int width = (int)(r.Long("width") ?? 0), height = (int)(r.Long("height") ?? 0);
                Dictionary<string, object> tiles = r.Map("tiles");
                IList parts = tiles == null ? null : tiles["parts"] as IList;
                bool reset = width != v.width || height != v.height || (parts == null) != !v.tiled;
                if (parts == null) { v.image = body; v.tiles.Clear(); v.tileSequence.Clear(); }
                else
                {
                    if (reset) { v.tiles.Clear(); v.tileSequence.Clear(); }
                    int offset = 0;
                    foreach (object item in parts)
                    {
                        Dictionary<string, object> part = item as Dictionary<string, object>;
                        int index = Convert.ToInt32(part["i"]), length = Convert.ToInt32(part["n"]);
                        if (length < 1 || length > body.Length - offset) throw new IOException("The screen tiles are not valid.");
                        byte[] tile = new byte[length];
                        Buffer.BlockCopy(body, offset, tile, 0, length);
                        offset += length;
                        v.tiles[index] = tile; v.tileSequence[index] = sequence;
                    }
                }
                if (reset) v.resetSequence = sequence;
                v.tiled = parts != null; v.width = width; v.height = height; v.sequence = sequence;
                v.cursor = r.Str("cursor") == "" ? "arrow" : r.Str("cursor");
                v.quality = r.Str("quality"); v.state = "Active"; v.lastSeen = Json.Now();
            }
        }

        // ---- ending sessions ----

        void EndSessionsWith(string peer, string reason)
        {
            ViewSession v = null;
            List<HostSession> ended = new List<HostSession>();
            lock (gate)
            {
                if (viewing != null && viewing.state != "Ended" && (peer == null || viewing.hostId == peer)) { v = viewing; v.state = "Ended"; v.error = reason; }
                if (sharing != null && (peer == null || sharing.viewerId == peer)) { ended.Add(sharing); sharing = null; }
                if (pending != null && (peer == null || pending.viewerId == peer)) { ended.Add(pending); pending = null; }
            }
            if (peer != null) return;
            if (v != null) TrySend(v.hostId, new Dictionary<string, object> { { "type", "view-stop" }, { "session", v.id } });
            foreach (HostSession h in ended) NotifyEnded(h, reason);
        }

        /// <summary>Ends sessions past their time limit, requests nobody answered, and sessions whose other side is gone.</summary>
        void MaintainSharing()
        {
            long now = Json.Now();
            HostSession expired = null, unanswered = null, pingHost = null, stalled = null;
            ViewSession pingView = null;
            lock (gate)
            {
                if (sharing != null && sharing.expires > 0 && now > sharing.expires) expired = sharing;
                if (pending != null && now - pending.created > PendingMs) unanswered = pending;
                if (sharing != null && sharing.control.allowed && now - sharing.lastPoll > PollTimeoutMs) stalled = sharing;
                if (sharing != null && now - sharing.lastSeen > PingMs) { pingHost = sharing; sharing.lastSeen = now; }
                if (viewing != null && viewing.state != "Ended" && now - viewing.lastSeen > PingMs) { pingView = viewing; viewing.lastSeen = now; }
            }
            if (expired != null) EndHost(expired.id, "The session time limit was reached on the shared PC.");
            if (unanswered != null) EndHost(unanswered.id, "The other PC did not answer the request.");
            if (stalled != null) ControlEnd(stalled.id, "Control stopped because the shared PC stopped taking input.", false);
            if (pingHost != null)
            {
                try { SendPeer(pingHost.viewerId, new Dictionary<string, object> { { "type", "ping" }, { "session", pingHost.id }, { "role", "host" } }, null, 5000); }
                catch (IOException) { EndHost(pingHost.id, null); }
            }
            if (pingView != null)
            {
                try { SendPeer(pingView.hostId, new Dictionary<string, object> { { "type", "ping" }, { "session", pingView.id }, { "role", "viewer" } }, null, 5000); }
                catch (IOException)
                {
                    lock (gate) if (viewing == pingView && pingView.state != "Ended") { pingView.state = "Ended"; pingView.error = "The connection to the other PC was lost."; }
                }
            }
        }
    }
}
