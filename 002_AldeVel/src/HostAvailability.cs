/*
 * Runs self-checks for PC access rules and host routing, and holds the host-status, hint-settling
 * and copied-selection logic those checks and the file-copy paths rely on. HostAvailability first
 * verifies that the AldeVelHost service is registered with the expected executable and that
 * status.json is a plain, small file. It then parses that file and accepts it only for the
 * matching identity, a known state and a recent timestamp. ConnectionHint holds back informational
 * hint changes until they persist. VirtualSelection turns chosen paths into validated relative
 * entries and later maps those entries back to paths on disk, refusing if anything changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace AldeVel
{
   public static class AccessPermissionTests
   {
      /// <summary>
      /// Returns the number of checks passed; check throws with the failing label, so any failure
      /// stops the run. Fixture files and screenshots are written under output.
      /// </summary>
      public static int Run(string output)
      {
         int n = 0;
         // n counts only successful checks, so the returned total shows how far the run got.
         Action<bool, string> check = delegate(bool ok, string label){ if (!ok) throw new Exception(label); n++; };
         string path = Path.Combine(output, "access-fixture", "trusted-pcs.json");
         TrustedPcStore store = new TrustedPcStore(path);
         string id = "public:" + new string('a', 64);
         store.Remember(id, "Test PC", Screen.PrimaryScreen.DeviceName);
         List<PcAccess> merged = AccessRules.Merge(store.All, new Peer[]{new Peer { peerId = "public:" + new string('b', 64), name = "Second PC" }}, 4);
         check(merged[0].Mode == AccessMode.App && merged[0].Hours == 4 && merged[1].Mode == AccessMode.None, "Old trust stays app-only and unknown PCs require approval");
         store.ReplaceAll(new TrustedPc[]{ new TrustedPc { peerId = id, name = "Test PC", display = Screen.PrimaryScreen.DeviceName, sessionHours = 0 } });
         // Reloading rereads the file, so the next assertion checks what was persisted rather than
         // the in-memory copy.
         store.Reload();
         check(store.Find(id).sessionHours == 0, "Permanent per-PC duration persists");
         // Same id with a new discovered name; the grant must keep hours 0 while the stored entry
         // keeps "Test PC".
         List<PcAccess> refreshed = AccessRules.Merge(store.All, new Peer[]{ new Peer { peerId = id, name = "office-pc" } }, 4);
         check(refreshed[0].Pc.name == "office-pc" && refreshed[0].Mode == AccessMode.App && refreshed[0].Hours == 0 && store.Find(id).name == "Test PC", "Authenticated name refresh preserves permanent grant and leaves stored settings unchanged until Apply");
         check(merged[0].Files == AccessMode.None && merged[1].Files == AccessMode.None, "Screen trust does not grant automatic file access");
         // Drop is set only to test Copy and is reset to None straight away, because later checks
         // and windows reuse merged[0].
         merged[0].Files = AccessMode.Drop; check(merged[0].Copy().Files == AccessMode.Drop, "File mode survives editing copy"); merged[0].Files = AccessMode.None;
         bool rejected = false;
         // With false as the second argument, an Unattended grant must raise IOException; any
         // other exception type escapes and fails the run.
         try { AccessRules.Validate(new PcAccess { Pc = merged[0].Pc, Mode = AccessMode.Unattended, Hours = 1 }, false); }
         catch (IOException) { rejected = true; }
         check(rejected, "Portable cannot grant sign-in access");
         // Each hour value 1, 4, 8 and 0 must pass with true; there is no check call here, so n is
         // bumped directly.
         foreach (int hours in new int[]{1,4,8,0}) { AccessRules.Validate(new PcAccess { Pc = merged[0].Pc, Mode = AccessMode.Unattended, Hours = hours }, true); n++; }
         TrustedPcStore removedStore = new TrustedPcStore(Path.Combine(output, "access-fixture", "removed.json"));
         PcAccess removedPc = merged[0].Copy(); removedPc.Pc = new TrustedPc { peerId = id, name = "Older saved PC" }; removedPc.Mode = AccessMode.Unattended;
         AccessRules.Remove(removedPc);
         check(removedPc.Mode == AccessMode.None && removedPc.Files == AccessMode.Screen && removedPc.Removed, "Removal revokes sign-in permission");
         removedStore.ReplaceAll(AccessRules.RemovedEntries(new List<PcAccess>{ removedPc }));
         // The removed PC is rediscovered with an empty trust list, and removed entries are reread
         // through a fresh store so the hidden state must come from disk.
         List<PcAccess> reopened = AccessRules.Merge(new TrustedPc[0], new Peer[]{ new Peer { peerId = id, name = "Test PC" } }, 1);
         AccessRules.MergeRemoved(reopened, new TrustedPcStore(Path.Combine(output, "access-fixture", "removed.json")).All);
         check(reopened[0].Removed && reopened[0].Mode == AccessMode.None, "Removed PCs stay hidden after reopening even when discovered");
         AccessRules.Restore(reopened[0]);
         check(!reopened[0].Removed && reopened[0].Mode == AccessMode.None && reopened[0].Files == AccessMode.None, "Restoring a PC does not restore its previous access");
         // A permanent Unattended grant is set only so the screenshot shows that state.
         merged[0].Mode = AccessMode.Unattended; merged[0].Hours = 0;
         using (AccessPermissionsWindow window = new AccessPermissionsWindow(merged, true, delegate(List<PcAccess> x){ return Task.FromResult(0); }, false, null, null, null))
         {
            // DoEvents lets the window lay out and paint before DrawToBitmap captures it.
            window.Show(); Application.DoEvents();
            using (Bitmap bmp = new Bitmap(window.Width, window.Height)) { window.DrawToBitmap(bmp, new Rectangle(0, 0, window.Width, window.Height)); bmp.Save(Path.Combine(output, "access-permissions.png")); }
            window.Close();
         }
         using (TransfersWindow transfers = new TransfersWindow(null, null, null))
         {
            transfers.SetSend(delegate(){}, "Test PC", true);
            transfers.Show(); Application.DoEvents();
            using (Bitmap bmp = new Bitmap(transfers.Width, transfers.Height)) { transfers.DrawToBitmap(bmp, new Rectangle(0, 0, transfers.Width, transfers.Height)); bmp.Save(Path.Combine(output, "file-transfers.png")); }
            transfers.Close();
         }
         string pausePath = Path.GetFullPath(Path.Combine(output, "access-fixture", "incoming-access.state"));
         check(!IncomingAccess.Read(pausePath), "New profiles accept requests normally");
         IncomingAccess.Write(pausePath, true);
         check(IncomingAccess.Read(pausePath), "Pause survives reading settings again");
         IncomingAccess.Write(pausePath, false);
         check(!IncomingAccess.Read(pausePath), "Resume is saved explicitly");
         // Garbage in the state file must read as paused, so corrupt settings block requests.
         File.WriteAllText(pausePath, "broken");
         check(IncomingAccess.Read(pausePath), "Unreadable pause policy fails closed");
         // Reset to not paused so the window below starts from a known state.
         IncomingAccess.Write(pausePath, false);
         int toggles = 0;
         int saves = 0;
         bool lastPause = false;
         using (AccessPermissionsWindow window = new AccessPermissionsWindow(merged, true, delegate(List<PcAccess> x){ saves++; return Task.FromResult(0); }, false, delegate(bool value){ toggles++; lastPause = value; return Task.FromResult(0); }, null, null))
         {
            window.Show(); Application.DoEvents();
            // Blocking on the task lets the counters be checked straight after each toggle; the
            // callbacks return completed tasks.
            window.TogglePause().GetAwaiter().GetResult();
            check(toggles == 1 && lastPause && saves == 0, "Pause is independent of applying PC grants");
            window.TogglePause().GetAwaiter().GetResult();
            check(toggles == 2 && !lastPause && saves == 0, "Resume keeps existing grants unchanged");
            window.Close();
         }
         store.Remove(id); store.Reload();
         check(store.All.Length == 0, "Removing access persists");
         return n;
      }
   }

   /// <summary>
   /// Picks which hint text to show. Non-informational text, an identity change or the first call
   /// shows at once. A differing informational value must repeat for 1500 ms before it replaces the
   /// shown one.
   /// </summary>
   internal sealed class ConnectionHint
   {
      private string shown;
      /// <summary>
      /// Candidate replacement waiting to settle; null when none is pending.
      /// </summary>
      private string pending;
      private string identity;
      /// <summary>
      /// Time the current pending value was first seen, in the caller's units of now.
      /// </summary>
      private long since;
      private bool wasInformational;

      internal string Select(string value, string peer, bool informational, long now)
      {
         // The text shows at once if this call or the previous one was non-informational, or the
         // peer changed. For example, after "Error" at 4000, "Host ready" at 4100 is shown
         // immediately.
         if (shown == null || !informational || !wasInformational || identity != peer)
         {
            shown = value;
            pending = null;
         }
         else if (value == shown)
         {
            pending = null;
         }
         else if (value != pending)
         {
            pending = value;
            since = now;
         }
         else if (now - since >= 1500) { shown = value; pending = null; }
         // Stored for the next call's immediacy test.
         identity = peer;
         wasInformational = informational;
         return shown;
      }
   }

   internal static class HostAvailability
   {
      /// <summary>
      /// True only when status exists, peer is non-empty and equals portablePeerId ordinally, and
      /// state is one of four listed strings. updatedUtc must also parse. Its age, now minus the
      /// parsed time in UTC, must be at least -3 s and under 10 s; now is expected in UTC. An age
      /// of 11 s fails as stale, and one 5 s ahead fails as future-dated.
      /// </summary>
      internal static bool Matches(Status status, string peer, DateTime now)
      {
         DateTime observed;
         return status != null && !string.IsNullOrEmpty(peer) &&
            string.Equals(peer, status.portablePeerId, StringComparison.Ordinal) &&
            (status.state == "Incoming connections paused" || status.state == "Online" ||
            status.state == "Connected to an approved PC" ||
            status.state == "Windows is switching desktops") &&
            DateTime.TryParse(status.updatedUtc, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out observed) &&
            now - observed.ToUniversalTime() >= TimeSpan.FromSeconds(-3) &&
            now - observed.ToUniversalTime() < TimeSpan.FromSeconds(10);
      }

      /// <summary>
      /// Returns the status file's connectedDevice only after OwnsIncoming passes and a second read
      /// of the file still matches; any exception yields null.
      /// </summary>
      internal static Peer ConnectedDevice(string peer)
      {
         try
         {
            if (!OwnsIncoming(peer)) return null;
            string statusPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
               "AldeVelHostV2", "status.json");
            Status status = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<Status>(File.ReadAllText(statusPath));
            return Matches(status, peer, DateTime.UtcNow) ? status.connectedDevice : null;
         }
         catch { return null; }
      }

      /// <summary>
      /// Returns false for an empty peer or any exception. Otherwise the service's ImagePath,
      /// stripped of quotes, must equal InstalledHost.HostExe ignoring case; no part of the status
      /// path may be a reparse point; and the file must be at most 65536 bytes before it is parsed
      /// and matched.
      /// </summary>
      internal static bool OwnsIncoming(string peer)
      {
         if (string.IsNullOrEmpty(peer)) return false;
         try
         {
            string expectedHost = InstalledHost.HostExe;
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
               @"SYSTEM\CurrentControlSet\Services\AldeVelHost"))
               if (key == null || !string.Equals(Convert.ToString(key.GetValue("ImagePath")).Trim('"'), expectedHost,
                  StringComparison.OrdinalIgnoreCase)) return false;
            string statusPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
               "AldeVelHostV2", "status.json");
            // Walks from the file up through each parent folder; GetDirectoryName returns null at
            // the root, which ends the loop.
            for (string part = statusPath; !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part))
               if ((File.Exists(part) || Directory.Exists(part)) && (File.GetAttributes(part) &
                  FileAttributes.ReparsePoint) != 0) return false;
            // Same 65536 limit as MaxJsonLength below, checked before reading the whole file.
            if (new FileInfo(statusPath).Length > 65536) return false;
            Status status = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<Status>(File.ReadAllText(statusPath));
            return Matches(status, peer, DateTime.UtcNow);
         }
         catch { return false; }
      }

      /// <summary>
      /// Property names are lowercase so JavaScriptSerializer binds them to the JSON keys by name.
      /// </summary>
      internal sealed class Status
      {
         public Peer connectedDevice { get; set; }
         public string state { get; set; }
         public string updatedUtc { get; set; }
         public string portablePeerId { get; set; }
      }
   }

   internal static class HostAvailabilityTests
   {
      public static int Run(string output)
      {
         int n = 0;
         // One fixed now is used, so the offsets below (+11 s, -5 s) land exactly outside the
         // allowed window.
         DateTime now = DateTime.UtcNow;
         string peer = "public:" + new string('a', 64);
         HostAvailability.Status value = new HostAvailability.Status
         {
            state = "Online", updatedUtc = now.ToString("o"), portablePeerId = peer
         };
         Action<bool, string> check = delegate(bool ok, string name)
         {
            if (!ok) throw new Exception(name);
            n++;
         };
         check(HostAvailability.Matches(value, peer, now),
            "Healthy host takes incoming sessions for its own identity");
         check(!HostAvailability.Matches(value, "public:" + new string('b', 64), now),
            "Different user identity keeps its own portable routing");
         check(!HostAvailability.Matches(value, null, now),
            "Missing local identity does not select host routing");
         check(!HostAvailability.Matches(value, peer, now.AddSeconds(11)),
            "Stale host status falls back to portable");
         check(!HostAvailability.Matches(value, peer, now.AddSeconds(-5)),
            "Future-dated status is not trusted");
         value.state = "Remote access is disabled";
         check(!HostAvailability.Matches(value, peer, now),
            "Disabled host does not intercept portable sessions");
         value.state = "Windows is switching desktops";
         check(HostAvailability.Matches(value, peer, now), "Desktop transition retains host routing");
         value.state = "Connected to an approved PC";
         check(HostAvailability.Matches(value, peer, now), "Active host session retains host routing");
         // The hint checks run on one instance in time order, since each result depends on the
         // previous calls.
         ConnectionHint hint = new ConnectionHint();
         check(hint.Select("Host ready", peer, true, 0) == "Host ready", "Initial host hint is immediate");
         check(hint.Select("General instructions", peer, true, 750) == "Host ready",
            "One missed host read does not replace the ready hint");
         check(hint.Select("Host ready", peer, true, 1500) == "Host ready",
            "Recovered host read cancels pending text without flashing");
         hint.Select("General instructions", peer, true, 2250);
         check(hint.Select("General instructions", peer, true, 3750) == "General instructions",
            "Persistent host change eventually updates the informational hint");
         check(hint.Select("Paused", peer, false, 3800) == "Paused", "Paused access is shown immediately");
         check(hint.Select("Offline", peer, false, 3900) == "Offline", "Offline status is shown immediately");
         check(hint.Select("Error", peer, false, 4000) == "Error", "Errors bypass informational settling");
         check(hint.Select("Host ready", peer, true, 4100) == "Host ready",
            "Recovery after an error is immediate");
         check(hint.Select("Other device", "different", true, 4200) == "Other device",
            "Identity changes never reuse another device hint");
         File.WriteAllText(Path.Combine(output, "host-routing.txt"), "Host routing checks passed.");
         return n;
      }
   }
   /// <summary>
   /// One copied item: name is a backslash-separated path relative to the copy roots, and
   /// directories carry size 0.
   /// </summary>
   public sealed class VirtualEntry { public string name { get; set; } public bool directory { get; set; } public long size { get; set; } }
   public sealed class FileNotice { public string action { get; set; } public string offer { get; set; } public VirtualEntry[] entries { get; set; } public long bytes { get; set; } public bool allowDeny { get; set; } public long total { get; set; } }
   public static class VirtualSelection
   {
      /// <summary>
      /// Throws on a null or empty list. Each root's file name becomes its top-level name and must
      /// be unique ignoring case. Folders are walked depth-first, adding each folder before its
      /// children, so Validate's parent rule holds. Each path first goes through
      /// ClipboardArchive.Source.
      /// </summary>
      public static VirtualEntry[] Describe(string[] paths)
      {
         List<VirtualEntry> all = new List<VirtualEntry>(); HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long bytes = 0; Action<string, string> visit = null;
         if (paths == null || paths.Length == 0) throw new IOException("Choose files to copy.");
         visit = delegate(string path, string name) {
            path = ClipboardArchive.Source(path); bool directory = Directory.Exists(path); long size = directory ? 0 : new FileInfo(path).Length;
            // 8L << 30 is 8,589,934,592 bytes. The count is tested before Add, so at most 10,000
            // entries are produced.
            bytes += size; if (bytes > 8L << 30 || all.Count >= 10000) throw new IOException("Copy at most 8 GB and 10,000 items at a time.");
            all.Add(new VirtualEntry { name = name, directory = directory, size = size });
            if (directory) foreach (string child in Directory.EnumerateFileSystemEntries(path)) visit(child, name + "\\" + Path.GetFileName(child));
         };
         // TrimEnd makes "C:\Docs\" give "Docs" instead of an empty name.
         foreach (string path in paths) { string name = Path.GetFileName(path.TrimEnd('\\')); if (!roots.Add(name)) throw new IOException("Two copied items have the same name."); visit(path, name); }
         VirtualEntry[] entries = all.ToArray(); Validate(entries); return entries;
      }
      /// <summary>
      /// Throws IOException unless there are 1 to 10,000 entries and each name passes the rules
      /// below. Entries must be ordered so every parent folder comes earlier.
      /// </summary>
      public static void Validate(VirtualEntry[] entries)
      {
         if (entries == null || entries.Length == 0 || entries.Length > 10000) throw new IOException("Invalid copied selection.");
         Dictionary<string, bool> names = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase); long bytes = 0;
         foreach (VirtualEntry e in entries)
         {
            // Names must be unique ignoring case, at most 239 characters, free of '/' and not
            // rooted. The size test compares against the remaining budget (8 GiB minus bytes so
            // far) so the running sum never overflows.
            if (e == null || string.IsNullOrEmpty(e.name) || e.name.Length > 239 || e.name.Contains("/") || Path.IsPathRooted(e.name) || e.size < 0 || e.size > (8L << 30) - bytes || (e.directory && e.size != 0) || names.ContainsKey(e.name)) throw new IOException("Invalid copied item.");
            // Each path segment is checked by ClipboardArchive.NormalName, which can throw for a
            // rejected part.
            foreach (string part in e.name.Split('\\')) ClipboardArchive.NormalName(part);
            // Parent is the text before the last backslash. It must already be recorded as a
            // directory, so "Docs\a.txt" needs an earlier "Docs" entry marked as a directory.
            string parent = e.name.LastIndexOf('\\') < 0 ? "" : e.name.Substring(0, e.name.LastIndexOf('\\')); bool parentDirectory; if (!string.IsNullOrEmpty(parent) && !(names.TryGetValue(parent, out parentDirectory) && parentDirectory)) throw new IOException("Missing copied parent folder.");
            names.Add(e.name, e.directory); bytes += e.size;
         }
      }
      public static string[] Resolve(VirtualEntry[] entries, string[] roots)
      {
         // Duplicate root file names make Dictionary.Add throw ArgumentException rather than
         // IOException.
         Validate(entries); Dictionary<string, string> rootsByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
         foreach (string root in roots) rootsByName.Add(Path.GetFileName(root.TrimEnd('\\')), root);
         string[] sources = new string[entries.Length]; for (int i = 0; i < entries.Length; i++)
         {
            // The first segment selects the root whose file name matches; an unknown first segment
            // means the root was not supplied.
            VirtualEntry e = entries[i]; string[] parts = e.name.Split('\\'); string root; if (!rootsByName.TryGetValue(parts[0], out root)) throw new IOException("Copied file is missing.");
            // "Docs\sub\a.txt" with root "D:\x\Docs" becomes "D:\x\Docs\sub\a.txt"; a one-part
            // name maps to the root itself.
            string path = parts.Length == 1 ? root : Path.Combine(root, e.name.Substring(parts[0].Length + 1).Replace('\\', Path.DirectorySeparatorChar)); ClipboardArchive.Source(path);
            // Directories must still exist; files must exist and keep the recorded size, or the
            // copy is refused. The returned paths follow entry order.
            if (e.directory ? !Directory.Exists(path) : !File.Exists(path) || new FileInfo(path).Length != e.size) throw new IOException("The copied files changed. Copy them again.");
            sources[i] = path;
         }
         return sources;
      }
   }
}
