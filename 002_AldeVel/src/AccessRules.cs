/*
 * Builds and checks the per-PC access rows shown for editing. Merge joins saved trusted PCs with
 * peers that ReadKnown reads from known-peer JSON files. MergeRemoved folds in PCs that were
 * earlier marked as removed. RemovedEntries turns removed rows back into TrustedPc records for
 * saving, so the two methods form a round trip keyed on peerId. Validate is the check each edited
 * row must pass, and Remove and Restore put a row into states it accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AldeVel
{
    public static class AccessRules
    {
        /// <summary>
        /// Session lengths in hours that a row may use. 0 means permanent, as DurationName shows,
        /// and Validate rejects any Hours value not in this list.
        /// </summary>
        public static readonly int[] Durations = new int[] { 1, 4, 8, 0 };

        public static string ModeName(int mode)
        {
            return mode == AccessMode.Unattended ? "Including Windows sign-in" : mode == AccessMode.App ? "While app is open" : "Ask each time";
        }

        public static string DurationName(int hours)
        {
            return hours == 0 ? "Permanent" : hours == 1 ? "1 hour" : hours + " hours";
        }

        /// <summary>
        /// Throws IOException unless the row has a peer id, Files and Chat are each 0 to 2, Mode
        /// lies between 0 and the highest allowed mode, and Hours is a listed duration. The highest
        /// mode is AccessMode.Unattended when installed is true and AccessMode.App otherwise. A
        /// removed row must also have Mode AccessMode.None.
        /// </summary>
        public static void Validate(PcAccess row, bool installed)
        {
            if (row == null || row.Pc == null || string.IsNullOrEmpty(row.Pc.peerId) ||
                (row.Removed && row.Mode != AccessMode.None) ||
                row.Files < 0 || row.Files > 2 || row.Chat < 0 || row.Chat > 2 ||
                row.Mode < 0 || row.Mode > (installed ? AccessMode.Unattended : AccessMode.App) || Array.IndexOf(Durations, row.Hours) < 0)
                throw new IOException("Choose a valid access permission and session length.");
        }

        /// <summary>
        /// Sets Mode to None, which Validate requires of removed rows, and sets Files and Chat to
        /// 2, the value the policy Name methods show as Block.
        /// </summary>
        public static void Remove(PcAccess row) { row.Mode = AccessMode.None; row.Files = 2; row.Chat = 2; row.Removed = true; }
        /// <summary>
        /// Clears the removed flag, sets Files and Chat back to 0 (the ask-first value) and leaves
        /// no access mode.
        /// </summary>
        public static void Restore(PcAccess row) { row.Mode = AccessMode.None; row.Files = 0; row.Chat = 0; row.Removed = false; }

        /// <summary>
        /// Marks rows for previously removed PCs. A PC with no row is added as a removed row whose
        /// Hours comes from its saved sessionHours, or 1 when that is unset. An existing row is
        /// flagged only if its Mode is None, so a PC that still has an access mode stays active.
        /// </summary>
        public static void MergeRemoved(List<PcAccess> rows, TrustedPc[] removed)
        {
            foreach (var pc in removed)
            {
                var row = rows.Find(r => r.Pc.peerId == pc.peerId);
                if (row == null)
                    rows.Add(new PcAccess { Pc = pc, Mode = AccessMode.None, Hours = pc.sessionHours ?? 1, Removed = true });
                else if (row.Mode == AccessMode.None)
                    row.Removed = true;
            }
        }

        /// <summary>
        /// Inverse of MergeRemoved: each removed row becomes a TrustedPc that holds the row's Hours
        /// as sessionHours. A missing name becomes "PC" and a missing display becomes the primary
        /// screen's device name.
        /// </summary>
        public static TrustedPc[] RemovedEntries(List<PcAccess> rows)
        {
            var list = new List<TrustedPc>();
            foreach (var row in rows)
                if (row.Removed)
                    list.Add(new TrustedPc
                    {
                        peerId = row.Pc.peerId,
                        name = row.Pc.name ?? "PC",
                        display = string.IsNullOrEmpty(row.Pc.display) ? Screen.PrimaryScreen.DeviceName : row.Pc.display,
                        sessionHours = row.Hours
                    });
            return list.ToArray();
        }

        /// <summary>
        /// Reads a JSON array of objects from each file that exists. A file over 64 KiB aborts the
        /// whole read with IOException.
        /// </summary>
        public static Peer[] ReadKnown(params string[] files)
        {
            const int maxFileSize = 64 * 1024;
            var peers = new List<Peer>();
            foreach (var path in files)
            {
                if (!File.Exists(path)) continue;
                UpdateInstaller.RequireNormalPath(path, true);
                if (new FileInfo(path).Length > maxFileSize) throw new IOException("The saved PC list is too large.");
                var entries = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(path));
                foreach (var entry in entries ?? new List<Dictionary<string, object>>())
                {
                    if (entry == null || !entry.TryGetValue("key", out object idValue)) continue;
                    string id = Convert.ToString(idValue);
                    // Only ids of exactly 64 lowercase hex digits are accepted. The id is then
                    // stored with a "public:" prefix, the same form the permission files require.
                    if (!Regex.IsMatch(id, "^[a-f0-9]{64}$")) continue;
                    // A missing name converts to an empty string, so the length check is safe and
                    // the peer is named "PC". A name over 300 characters drops the whole entry.
                    entry.TryGetValue("name", out object nameValue);
                    string name = Convert.ToString(nameValue);
                    if (name.Length > 300) continue;
                    // The first file that lists an id wins, so later duplicates are ignored.
                    if (!peers.Exists(x => x.peerId == "public:" + id))
                        peers.Add(new Peer { peerId = "public:" + id, name = string.IsNullOrWhiteSpace(name) ? "PC" : name });
                }
            }
            return peers.ToArray();
        }

        /// <summary>
        /// Saved PCs come first. Each is copied, so edits do not touch the saved array, and gets
        /// Mode App and Hours from sessionHours or defaultHours. A known peer that matches a row
        /// updates its name when it carries a non-blank one. An unmatched peer is added with Mode
        /// left at its default value, Hours set to defaultHours, and the primary screen as its
        /// display.
        /// </summary>
        public static List<PcAccess> Merge(TrustedPc[] saved, Peer[] known, int defaultHours)
        {
            var rows = new List<PcAccess>();
            foreach (var pc in saved ?? new TrustedPc[0])
                rows.Add(new PcAccess { Pc = new TrustedPc { peerId = pc.peerId, name = pc.name, display = pc.display, sessionHours = pc.sessionHours }, Mode = AccessMode.App, Hours = pc.sessionHours ?? defaultHours });
            foreach (var p in known ?? new Peer[0])
            {
                if (string.IsNullOrEmpty(p.peerId)) continue;
                var existing = rows.Find(r => r.Pc.peerId == p.peerId);
                if (existing != null)
                {
                    if (!string.IsNullOrWhiteSpace(p.name)) existing.Pc.name = p.name;
                }
                else rows.Add(new PcAccess { Pc = new TrustedPc { peerId = p.peerId, name = p.name ?? "PC", display = Screen.PrimaryScreen.DeviceName }, Hours = defaultHours });
            }
            return rows;
        }
    }
}
