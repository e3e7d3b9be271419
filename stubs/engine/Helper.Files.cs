// Stand-in for the embedded AldeVel helper: file transfers between two PCs. The sender's helper offers the file
// to the receiver's helper (Snapshot.files.incoming there, "Waiting"); once accepted with a destination, the
// sender pushes the bytes in chunks over the direct link, the receiver writes them beside the destination and
// checks the SHA-256 the sender computed before the file takes its name. Either side can pause, resume or cancel;
// a failed send can be retried. Clipboard files are ordinary transfers tagged with clipboardId and clipboardKind.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace AldeVelHelper
{
    sealed class Transfer
    {
        public string id, direction, peerId, peer, name, path = "", state, error = "", clipboardId = "", clipboardKind = "";
        public long size, done, speed, created, finished, started, generation;
        public bool paused;
        public SHA256 received;

        public bool Terminal { get { return state == "Completed" || state == "Failed"; } }
        public string Temp { get { return path + ".aldevel-part"; } }

        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "id", id }, { "direction", direction }, { "peerId", peerId }, { "peer", peer }, { "name", name }, { "size", size }, { "done", done },
                { "state", state }, { "error", error }, { "path", path }, { "speed", speed }, { "created", created }, { "finished", finished },
                { "resumable", !Terminal && state != "Waiting" }, { "retryable", state == "Failed" && direction == "Sending" && File.Exists(path) },
                { "clipboardId", clipboardId }, { "clipboardKind", clipboardKind }, { "revision", generation },
                { "sourceFolder", direction == "Sending" ? Path.GetDirectoryName(path) : "" }, { "destination", direction == "Receiving" ? path : "" },
            };
        }
    }

    sealed partial class Helper
    {
        const int Chunk = 256 * 1024;
        readonly List<Transfer> transfers = new List<Transfer>();
        string hashReady;

        Dictionary<string, object> FileTransfers()
        {
            Transfer incoming = Newest("Receiving"), outgoing = Newest("Sending");
            return new Dictionary<string, object>
            {
                { "items", transfers.AsEnumerable().Reverse().Select(t => (object)t.ToJson()).ToList() },
                { "incoming", incoming == null ? null : incoming.ToJson() }, { "outgoing", outgoing == null ? null : outgoing.ToJson() },
                { "DownloadFolder", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AldeVel Received Files") },
            };
        }

        Transfer Newest(string direction)
        {
            return transfers.LastOrDefault(t => t.direction == direction && !t.Terminal) ?? transfers.LastOrDefault(t => t.direction == direction);
        }

        void AddFileStatus(Dictionary<string, object> s)
        {
            s["files"] = FileTransfers();
            s["fileHashReady"] = hashReady != null;
        }

        /// <summary>The status with the transfer lists also at the top level, so it reads as a Snapshot or as FileTransfers.</summary>
        Dictionary<string, object> FilesReply()
        {
            Dictionary<string, object> s = Status();
            lock (gate) foreach (KeyValuePair<string, object> pair in FileTransfers()) s[pair.Key] = pair.Value;
            return s;
        }

        Transfer Find(string id, string direction = null)
        {
            Transfer t = transfers.LastOrDefault(x => x.id == id && (direction == null || x.direction == direction));
            if (t == null) throw new IOException("That file transfer no longer exists.");
            return t;
        }

        bool HandleFiles(Req r, out object reply)
        {
            reply = null;
            switch (r.Command)
            {
                case "file-send": reply = FileSend(r); return true;
                case "file-list": reply = FilesReply(); return true;
                case "file-accept": reply = FileAccept(r.Str("id"), r.Str("path")); return true;
                case "file-resolve":
                    if (!r.Bool("accept", true)) { FileDecline(r.Str("id")); return true; }
                    reply = FileAccept(r.Str("id"), ResolvePath(r)); return true;
                case "file-decline": case "file-reject": reply = FileDecline(r.Str("id")); return true;
                case "file-cancel": reply = FileCancel(r.Str("id")); return true;
                case "file-pause": reply = FilePause(r.Str("id"), r.Bool("pause", true)); return true;
                case "file-retry": reply = FileRetry(r.Str("id")); return true;
                case "file-hash": reply = FileHash(r.Str("id")); return true;
                case "file-hash-cancel": lock (gate) hashReady = null; reply = FilesReply(); return true;
            }
            return false;
        }

        string ResolvePath(Req r)
        {
            string folder = r.Str("destinationPath"), file = r.Str("destinationName");
            if (folder != "" && file != "") return Path.GetFileName(folder) == Path.GetFileName(file) ? folder : Path.Combine(folder, Path.GetFileName(file));
            if (folder != "") return folder;
            lock (gate)
            {
                Transfer t = Find(r.Str("id"), "Receiving");
                string downloads = Path.Combine((string)FileTransfers()["DownloadFolder"], DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                return Path.Combine(downloads, t.name);
            }
        }

        object FileSend(Req r)
        {
            string to = r.PeerId("peerId"), path = r.Str("path");
            if (!File.Exists(path)) throw new IOException(Directory.Exists(path) ? "Choose a file, not a folder." : "The file no longer exists.");
            Transfer t;
            lock (gate)
            {
                if (state != "Running") throw new IOException("Connect to the AldeVel service first.");
                if (!online.ContainsKey(to)) throw new IOException(PeerName(to) + " is offline.");
                t = new Transfer
                {
                    id = Json.NewId(), direction = "Sending", peerId = to, peer = PeerName(to), name = Path.GetFileName(path), path = Path.GetFullPath(path),
                    size = new FileInfo(path).Length, state = "Waiting", created = Json.Now(),
                    clipboardId = r.Str("clipboardId"), clipboardKind = r.Str("clipboardKind"),
                };
                transfers.Add(t);
            }
            Offer(t);
            return FilesReply();
        }

        void Offer(Transfer t)
        {
            try
            {
                SendPeer(t.peerId, new Dictionary<string, object>
                {
                    { "type", "file-offer" }, { "id", t.id }, { "name", t.name }, { "size", t.size }, { "senderName", name },
                    { "clipboardId", t.clipboardId }, { "clipboardKind", t.clipboardKind },
                });
            }
            catch (IOException e) { lock (gate) Fail(t, e.Message); throw; }
        }

        void Fail(Transfer t, string error)
        {
            if (t.Terminal) return;
            t.state = "Failed"; t.error = error; t.finished = Json.Now(); t.generation++; t.paused = false;
            if (t.direction == "Receiving") try { File.Delete(t.Temp); } catch (Exception) { }
            Monitor.PulseAll(gate);
        }

        object FileAccept(string id, string path)
        {
            Transfer t;
            lock (gate)
            {
                t = Find(id, "Receiving");
                if (t.state != "Waiting") throw new IOException("That file is no longer waiting to be accepted.");
                if (string.IsNullOrWhiteSpace(path)) throw new IOException("Choose where to save the file.");
                path = Path.GetFullPath(path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                t.path = path; t.done = 0; t.state = "Receiving"; t.started = Json.Now(); t.received = SHA256.Create();
                File.WriteAllBytes(t.Temp, new byte[0]);
            }
            try { SendPeer(t.peerId, new Dictionary<string, object> { { "type", "file-accepted" }, { "id", t.id } }); }
            catch (IOException e) { lock (gate) Fail(t, e.Message); throw; }
            return FilesReply();
        }

        object FileDecline(string id)
        {
            Transfer t;
            lock (gate)
            {
                t = Find(id, "Receiving");
                if (t.Terminal) return FilesReply();
                Fail(t, "The file was declined.");
            }
            TrySend(t.peerId, new Dictionary<string, object> { { "type", "file-cancel" }, { "id", t.id }, { "error", "The other PC declined the file." } });
            return FilesReply();
        }

        object FileCancel(string id)
        {
            Transfer t;
            bool declined;
            lock (gate)
            {
                t = Find(id);
                if (t.Terminal) return FilesReply();
                declined = t.direction == "Receiving" && t.state == "Waiting";
                Fail(t, declined ? "The file was declined." : "The transfer was cancelled.");
            }
            TrySend(t.peerId, new Dictionary<string, object> { { "type", "file-cancel" }, { "id", t.id }, { "error", declined ? "The other PC declined the file." : "The other PC cancelled the transfer." } });
            return FilesReply();
        }

        object FilePause(string id, bool pause)
        {
            List<Transfer> changed;
            lock (gate)
            {
                if (id == "")
                {
                    changed = Active();
                    string marker = Path.Combine(stateFolder, "files.paused");
                    if (pause) File.WriteAllText(marker, ""); else if (File.Exists(marker)) File.Delete(marker);
                }
                else
                {
                    Transfer t = Find(id);
                    if (t.Terminal || t.state == "Waiting") throw new IOException("That transfer cannot be paused now.");
                    changed = new List<Transfer> { t };
                }
                foreach (Transfer t in changed) SetPaused(t, pause);
            }
            foreach (Transfer t in changed) TrySend(t.peerId, new Dictionary<string, object> { { "type", "file-pause" }, { "id", t.id }, { "pause", pause } });
            return FilesReply();
        }

        List<Transfer> Active() { lock (gate) return transfers.Where(x => !x.Terminal && x.state != "Waiting").ToList(); }

        void SetPaused(Transfer t, bool pause)
        {
            t.paused = pause;
            t.state = pause ? "Paused" : t.direction;
            Monitor.PulseAll(gate);
        }

        object FileRetry(string id)
        {
            Transfer t;
            lock (gate)
            {
                t = Find(id, "Sending");
                if (t.state != "Failed") throw new IOException("Only a failed transfer can be tried again.");
                if (!File.Exists(t.path)) throw new IOException("The file no longer exists.");
                if (!online.ContainsKey(t.peerId)) throw new IOException(t.peer + " is offline.");
                t.state = "Waiting"; t.error = ""; t.done = 0; t.speed = 0; t.finished = 0; t.generation++;
                t.size = new FileInfo(t.path).Length;
            }
            Offer(t);
            return FilesReply();
        }

        object FileHash(string id)
        {
            string path;
            lock (gate) { Transfer t = Find(id); path = t.Terminal && t.state == "Completed" ? t.path : t.direction == "Sending" ? t.path : null; }
            if (path == null || !File.Exists(path)) throw new IOException("The file is not available to check yet.");
            Sha256(path);
            lock (gate) hashReady = id;
            return FilesReply();
        }

        static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create()) using (FileStream f = File.OpenRead(path)) return Hex(sha.ComputeHash(f));
        }

        void FailTransfersWith(string peer, string reason)
        {
            lock (gate) foreach (Transfer t in transfers) if (!t.Terminal && (peer == null || t.peerId == peer)) Fail(t, reason);
        }

        /// <summary>Pushes the file's bytes from where the receiver stands, then the checksum; runs on its own thread.</summary>
        void SendBytes(Transfer t, long from, long generation)
        {
            try
            {
                using (FileStream file = new FileStream(t.path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long offset = from;
                    byte[] buffer = new byte[Chunk];
                    while (true)
                    {
                        lock (gate)
                        {
                            while (t.paused && t.generation == generation) Monitor.Wait(gate, 500);
                            if (t.generation != generation || t.Terminal) return;
                        }
                        file.Position = offset;
                        int n = file.Read(buffer, 0, buffer.Length);
                        if (n == 0) break;
                        byte[] chunk = new byte[n];
                        Buffer.BlockCopy(buffer, 0, chunk, 0, n);
                        Packet reply = SendPeer(t.peerId, new Dictionary<string, object> { { "type", "file-data" }, { "id", t.id }, { "offset", offset } }, chunk, 30000);
                        offset = Convert.ToInt64(reply.Header["done"]);
                        lock (gate)
                        {
                            t.done = offset;
                            long elapsed = Math.Max(1, Json.Now() - t.started);
                            t.speed = (offset - from) * 1000 / elapsed;
                        }
                    }
                }
                lock (gate) { if (t.generation != generation || t.Terminal) return; t.state = "Verifying"; }
                SendPeer(t.peerId, new Dictionary<string, object> { { "type", "file-end" }, { "id", t.id }, { "sha256", Sha256(t.path) }, { "size", t.done } }, null, 120000);
                lock (gate) if (t.generation == generation && !t.Terminal) { t.state = "Completed"; t.finished = Json.Now(); }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                lock (gate) if (t.generation == generation) Fail(t, e.Message);
            }
        }

        bool PeerFiles(Req r, Packet packet, string from, out Dictionary<string, object> data)
        {
            data = null;
            string id = r.Str("id");
            switch (r.Command)
            {
                case "file-offer":
                    lock (gate)
                    {
                        Transfer old = transfers.LastOrDefault(x => x.id == id && x.direction == "Receiving");
                        if (old != null) transfers.Remove(old);
                        transfers.Add(new Transfer
                        {
                            id = id, direction = "Receiving", peerId = from, peer = r.Str("senderName") == "" ? PeerName(from) : r.Str("senderName"), name = Path.GetFileName(r.Str("name")),
                            size = r.Long("size") ?? 0, state = "Waiting", created = Json.Now(), clipboardId = r.Str("clipboardId"), clipboardKind = r.Str("clipboardKind"),
                        });
                    }
                    return true;
                case "file-accepted":
                    {
                        Transfer t; long generation;
                        lock (gate)
                        {
                            t = Find(id, "Sending");
                            if (t.peerId != from || t.state != "Waiting") throw new IOException("That file is no longer offered.");
                            t.state = "Sending"; t.started = Json.Now(); generation = ++t.generation;
                        }
                        new Thread(() => SendBytes(t, 0, generation)) { IsBackground = true, Name = "file-send" }.Start();
                        return true;
                    }
                case "file-data":
                    lock (gate)
                    {
                        Transfer t = Find(id, "Receiving");
                        if (t.peerId != from || t.Terminal || t.state == "Waiting") throw new IOException("The transfer was cancelled on the receiving PC.");
                        long offset = r.Long("offset") ?? -1;
                        if (offset == t.done)
                        {
                            if (t.done + packet.Body.Length > t.size) throw new IOException("The file is larger than announced.");
                            using (FileStream f = new FileStream(t.Temp, FileMode.Open, FileAccess.Write)) { f.Position = offset; f.Write(packet.Body, 0, packet.Body.Length); }
                            t.received.TransformBlock(packet.Body, 0, packet.Body.Length, null, 0);
                            t.done += packet.Body.Length;
                            t.speed = t.done * 1000 / Math.Max(1, Json.Now() - t.started);
                        }
                        data = new Dictionary<string, object> { { "done", t.done } };
                    }
                    return true;
                case "file-end":
                    lock (gate)
                    {
                        // The bytes arrive in order from the start, so their SHA-256 is complete once the last one is written.
                        Transfer t = Find(id, "Receiving");
                        if (t.peerId != from || t.Terminal || t.state == "Waiting") throw new IOException("The transfer was cancelled on the receiving PC.");
                        t.received.TransformFinalBlock(new byte[0], 0, 0);
                        if (Hex(t.received.Hash) != r.Str("sha256") || t.done != t.size) { Fail(t, "The file did not arrive intact."); throw new IOException("The file did not arrive intact on the other PC."); }
                        if (File.Exists(t.path)) File.Delete(t.path);
                        File.Move(t.Temp, t.path);
                        t.state = "Completed"; t.finished = Json.Now();
                    }
                    return true;
                case "file-cancel":
                    lock (gate)
                    {
                        Transfer t = transfers.LastOrDefault(x => x.id == id && x.peerId == from);
                        if (t != null) Fail(t, r.Str("error"));
                    }
                    return true;
                case "file-pause":
                    lock (gate)
                    {
                        Transfer t = transfers.LastOrDefault(x => x.id == id && x.peerId == from);
                        if (t != null && !t.Terminal && t.state != "Waiting") SetPaused(t, r.Bool("pause", true));
                    }
                    return true;
            }
            return false;
        }
    }
}
