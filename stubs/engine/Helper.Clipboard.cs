// Stand-in for the embedded AldeVel helper: the clipboard between the two PCs of a session while control is
// allowed. Text packets (and file notices, which travel as text) go to the other side's inbox, which its app polls
// and acknowledges; the sender reads the acknowledgement as the result. File clipboard requests are mirrored on
// both sides (the side that starts one sees it as clipboard.outgoing, the other as clipboard.incoming); the files
// themselves travel as file transfers tagged with the request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AldeVelHelper
{
    sealed partial class Helper
    {
        const int MaxClipboardText = 512 * 1024;
        Dictionary<string, object> clipboardIncoming, clipboardOutgoing, textResult;
        readonly Queue<Dictionary<string, object>> textInbox = new Queue<Dictionary<string, object>>();
        readonly Dictionary<string, string> textOrigins = new Dictionary<string, string>();

        void AddClipboardStatus(Dictionary<string, object> s)
        {
            s["clipboard"] = new Dictionary<string, object> { { "incoming", clipboardIncoming }, { "outgoing", clipboardOutgoing } };
        }

        static string EpochOf(string value) { int bar = (value ?? "").IndexOf('|'); return bar < 0 ? value ?? "" : value.Substring(0, bar); }

        /// <summary>The other PC of the session whose control epoch this is, whether this PC shares it (host) or views it.</summary>
        string Counterpart(string epoch, out bool host, out string session)
        {
            epoch = EpochOf(epoch);
            if (sharing != null && sharing.control.allowed && epoch != "" && sharing.control.epoch == epoch) { host = true; session = sharing.id; return sharing.viewerId; }
            if (viewing != null && viewing.state != "Ended" && true.Equals(viewing.control["allowed"]) && epoch != "" && (string)viewing.control["epoch"] == epoch) { host = false; session = viewing.id; return viewing.hostId; }
            throw new IOException("Clipboard sharing requires active approved control.");
        }

        bool HandleClipboard(Req r, out object reply)
        {
            reply = null;
            switch (r.Command)
            {
                case "clipboard-begin": reply = ClipboardBegin(r.Str("clipboardId"), r.Str("clipboardKind"), r.Str("epoch"), r.Str("clipboardOffer"), r.Bool("clipboardStage", false)); return true;
                case "clipboard-paste": reply = ClipboardBegin(r.Str("requestID"), "paste", r.Str("epoch"), "", false); return true;
                case "clipboard-check": reply = ClipboardCheck(r.Str("clipboardId")); return true;
                case "clipboard-finish": reply = ClipboardFinish(r.Str("clipboardId"), r.Str("reason"), true); return true;
                case "clipboard-offer": reply = ClipboardOffer(r.Str("session"), r.Str("offer")); return true;
                case "clipboard-text-send": reply = TextSend(r); return true;
                case "clipboard-text-poll": lock (gate) reply = textInbox.Count == 0 ? null : textInbox.Dequeue(); return true;
                case "clipboard-text-ack": reply = TextAck(r.Str("clipboardId"), r.Str("reason")); return true;
                case "clipboard-text-result": lock (gate) reply = textResult; return true;
            }
            return false;
        }

        object ClipboardBegin(string id, string kind, string epoch, string offer, bool stage)
        {
            if (kind != "copy" && kind != "paste") throw new IOException("Unknown clipboard operation.");
            Dictionary<string, object> request;
            string to;
            lock (gate)
            {
                bool host; string session;
                to = Counterpart(epoch, out host, out session);
                if (id == "") id = Json.NewId();
                request = new Dictionary<string, object>
                {
                    { "id", id }, { "kind", kind }, { "epoch", epoch }, { "session", session }, { "peerId", to }, { "state", "Waiting" },
                    { "offer", offer }, { "stage", stage }, { "error", "" }, { "until", "" }, { "conversation", Json.NewId() },
                };
            }
            Dictionary<string, object> mirror = new Dictionary<string, object>(request);
            mirror["type"] = "clipboard-begin";
            SendPeer(to, mirror);
            lock (gate) { clipboardOutgoing = request; return new Dictionary<string, object>(request); }
        }

        Dictionary<string, object> Mine(string id)
        {
            if (clipboardOutgoing != null && (string)clipboardOutgoing["id"] == id) return clipboardOutgoing;
            if (clipboardIncoming != null && (string)clipboardIncoming["id"] == id) return clipboardIncoming;
            throw new IOException("That clipboard transfer has ended.");
        }

        object ClipboardCheck(string id)
        {
            lock (gate)
            {
                Dictionary<string, object> request = Mine(id);
                bool host; string session;
                Counterpart((string)request["epoch"], out host, out session);
                return new Dictionary<string, object>(request);
            }
        }

        object ClipboardFinish(string id, string error, bool tell)
        {
            Dictionary<string, object> request;
            lock (gate)
            {
                request = Mine(id);
                if ((string)request["state"] == "Completed" || (string)request["state"] == "Failed") return null;
                request["state"] = error == "" ? "Completed" : "Failed";
                request["error"] = error;
            }
            if (tell) TrySend((string)request["peerId"], new Dictionary<string, object> { { "type", "clipboard-finish" }, { "id", id }, { "error", error } });
            return null;
        }

        object ClipboardOffer(string session, string offer)
        {
            HostSession h;
            lock (gate)
            {
                h = sharing;
                if (h == null || (session != "" && session != h.id) || !h.control.allowed) throw new IOException("Clipboard sharing requires active approved control.");
                h.clipboardOffer = offer;
            }
            SyncViewer(h);
            return null;
        }

        object TextSend(Req request)
        {
            string text = request.Str("text"), id = request.Str("clipboardId"), epoch = request.Str("epoch");
            if (text.Length > MaxClipboardText) throw new IOException("The copied text is too large to send.");
            if (id == "") id = Json.NewId();
            string to;
            Dictionary<string, object> message;
            lock (gate)
            {
                bool host; string session;
                to = Counterpart(epoch, out host, out session);
                message = new Dictionary<string, object>
                {
                    { "type", "clipboard-text" }, { "id", id }, { "text", text }, { "epoch", EpochOf(epoch) }, { "session", session },
                    { "notice", request.Bool("notice", false) }, { "host", !host },
                };
                textResult = new Dictionary<string, object> { { "id", id }, { "done", false }, { "error", "" } };
            }
            SendPeer(to, message);
            return true;
        }

        object TextAck(string id, string error)
        {
            string to;
            lock (gate) { if (!textOrigins.TryGetValue(id, out to)) return null; textOrigins.Remove(id); }
            TrySend(to, new Dictionary<string, object> { { "type", "clipboard-text-ack" }, { "id", id }, { "error", error } });
            return null;
        }

        bool PeerClipboard(Req r, string from, out Dictionary<string, object> data)
        {
            data = null;
            switch (r.Command)
            {
                case "clipboard-begin":
                    lock (gate)
                    {
                        bool host; string session;
                        if (Counterpart(r.Str("epoch"), out host, out session) != from) throw new IOException("Clipboard sharing requires active approved control.");
                        clipboardIncoming = new Dictionary<string, object>
                        {
                            { "id", r.Str("id") }, { "kind", r.Str("kind") }, { "epoch", r.Str("epoch") }, { "session", session }, { "peerId", from }, { "state", "Waiting" },
                            { "offer", r.Str("offer") }, { "stage", r.Bool("stage", false) }, { "error", "" }, { "until", "" }, { "conversation", r.Str("conversation") },
                        };
                    }
                    return true;
                case "clipboard-finish":
                    try { ClipboardFinish(r.Str("id"), r.Str("error"), false); } catch (IOException) { }
                    return true;
                case "clipboard-text":
                    lock (gate)
                    {
                        bool host; string session;
                        if (Counterpart(r.Str("epoch"), out host, out session) != from) throw new IOException("Clipboard sharing requires active approved control.");
                        if (textInbox.Count >= 32) throw new IOException("The other PC is not taking clipboard text.");
                        textInbox.Enqueue(new Dictionary<string, object>
                        {
                            { "id", r.Str("id") }, { "text", r.Str("text") }, { "host", r.Bool("host", false) }, { "epoch", r.Str("epoch") },
                            { "session", host ? session : r.Str("session") }, { "notice", r.Bool("notice", false) }, { "peerId", from },
                        });
                        textOrigins[r.Str("id")] = from;
                    }
                    return true;
                case "clipboard-text-ack":
                    lock (gate) if (textResult != null && (string)textResult["id"] == r.Str("id")) textResult = new Dictionary<string, object> { { "id", r.Str("id") }, { "done", true }, { "error", r.Str("error") } };
                    return true;
            }
            return false;
        }
    }
}
