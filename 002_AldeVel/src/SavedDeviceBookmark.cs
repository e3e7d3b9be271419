/*
 * Keeps device identities in size-capped JSON lists under a profile folder and supplies a small
 * form for entering a device number. Save accepts a peer id of "public:" followed by 64 lowercase
 * hex digits. It stores the bare key, a normalized number, a checked name and any "os" found in
 * knownFiles into state/saved-devices.json, then removes the id from removed-pcs.json. Contains
 * treats an id as saved only if the removed store has no entry for it and its key appears in
 * public-peers.json or saved-devices.json. Each write goes to a temp file that then replaces the
 * target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AldeVel {
    /// <summary>Durable bookmark for a secure pair, not for a current route.</summary>
    public static class SavedDeviceBookmark {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static List<Dictionary<string,object>> Read(string path) {
            // A missing file reads as an empty list, so the first save starts from nothing.
            if (!File.Exists(path)) return new List<Dictionary<string,object>>();
            UpdateInstaller.RequireNormalPath(path, true);
            if (new FileInfo(path).Length > 64 * 1024) throw new IOException("The saved device list is too large.");
            // JSON "null" deserializes to null and is turned into an empty list.
            return Json.Deserialize<List<Dictionary<string,object>>>(File.ReadAllText(path)) ?? new List<Dictionary<string,object>>();
        }
        /// <summary>
        /// A missing field and a null value both give "", so keyless entries never match a real
        /// key.
        /// </summary>
        private static string Field(Dictionary<string,object> item, string field) { object value; return item.TryGetValue(field, out value) ? Convert.ToString(value) : ""; }
        /// <summary>
        /// The default limit matches Read's 64 KiB cap, so any list that gets written can also be
        /// read back.
        /// </summary>
        private static void Write(string path, object value, int limit = 64 * 1024) {
            UpdateInstaller.RequireNormalPath(path, false);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var text = Json.Serialize(value);
            if (System.Text.Encoding.UTF8.GetByteCount(text) > limit) throw new IOException("The saved device list is full.");
            // The temp file sits beside the target, which keeps the Replace or Move on the same
            // volume.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temp, text);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static bool Contains(string profile, string id) {
            if (string.IsNullOrEmpty(id) || !id.StartsWith("public:")) return false;
            if (new PcDescriptionStore(Path.Combine(profile, "removed-pcs.json"), "PC descriptions").Get(id).Length != 0) return false;
            foreach (var file in new[]{"public-peers.json", "saved-devices.json"}) {
                // Keys are stored without the prefix and it is added back here, so key "ab…"
                // matches id "public:ab…".
                foreach (var pc in Read(Path.Combine(profile, "state", file))) if ("public:" + Field(pc, "key") == id) return true;
            }
            return false;
        }
        public static void Save(string profile, TrustedPc pc, params string[] knownFiles) {
            // A null peerId is tested as "" and rejected, as is uppercase hex or any length other
            // than 64.
            if (pc == null || !System.Text.RegularExpressions.Regex.IsMatch(pc.peerId ?? "", "^public:[a-f0-9]{64}$")) throw new IOException("This device has no valid saved identity.");
            UpdateInstaller.RequireNormalPath(profile, true);
            // Seven characters are stripped ("public:"), which leaves the 64-character hex key.
            var key = pc.peerId.Substring(7);
            var saved = Path.Combine(profile, "state", "saved-devices.json");
            var devices = Read(saved);
            Dictionary<string,object> remembered = null;
            // The break leaves only the inner loop, so a later file with the same key replaces the
            // earlier match; within one file the first match wins.
            foreach (var file in knownFiles) foreach (var old in Read(file)) if (Field(old, "key") == key) { remembered = new Dictionary<string,object>(old); break; }
            var name = pc.name ?? "saved-device";
            // Names must be 1–63 lowercase letters, digits or hyphens and may not start or end
            // with a hyphen, so "My PC" becomes "saved-device".
            if (!System.Text.RegularExpressions.Regex.IsMatch(name, "^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$")) name = "saved-device";
            var item = new Dictionary<string,object>{{"key", key}, {"number", DeviceNumbers.Normalize(DeviceNumbers.For(pc.peerId))}, {"name", name}};
            if (remembered != null && !string.IsNullOrEmpty(Field(remembered, "os"))) item["os"] = Field(remembered, "os");
            // Old entries for this key are dropped before the count check, so saving an already
            // saved device again never hits the 64 limit.
            devices.RemoveAll(x => Field(x, "key") == key);
            if (devices.Count >= 64) throw new IOException("The saved device list is full.");
            devices.Add(item);
            Write(saved, devices);
            var removed = Path.Combine(profile, "removed-pcs.json");
            if (File.Exists(removed)) {
                UpdateInstaller.RequireNormalPath(removed, true);
                if (new FileInfo(removed).Length > 1024 * 1024) throw new IOException("The removed device list is too large.");
                var map = Json.Deserialize<Dictionary<string,string>>(File.ReadAllText(removed));
                // The removed list is rewritten, with its own 1 MiB cap, only when it actually
                // held this id.
                if (map != null && map.Remove(pc.peerId)) Write(removed, map, 1024 * 1024);
            }
        }
    }
    /// <summary>Small explicit form for saving a device number without running pair code.</summary>
    public sealed class SaveDeviceWindow : Form {
        internal readonly TextBox number;
        internal readonly Button save;
        private readonly Label status;
        private bool saving;
        public SaveDeviceWindow(string initial, System.Func<string,System.Threading.Tasks.Task> remember) {
            AppTheme.Apply(this);
            // MinimumSize is taken after ClientSize is set, so the window cannot shrink below its
            // opening size.
            Text = "AldeVel — Save device"; ClientSize = new System.Drawing.Size(490,235); MinimumSize=Size; StartPosition=FormStartPosition.CenterParent; Font=AppTheme.Body;
            var layout = new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=4};
            foreach (var height in new[]{58,42,48,48}) layout.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
            Controls.Add(layout);
            layout.Controls.Add(new Label{Text="Save a PC or phone to your main device list.\r\nThis does not grant access or request its screen.",Dock=DockStyle.Fill});
            number=new TextBox{Text=initial??"",AccessibleName="Device number",Dock=DockStyle.Fill}; AppTheme.TextField(number); layout.Controls.Add(number);
            status=new Label{Text="Enter the device’s 12-digit number.",Dock=DockStyle.Fill}; layout.Controls.Add(status);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
            save=new ThemeButton{Text="Save device",Size=new System.Drawing.Size(130,34)}; var cancel=new ThemeButton{Text="Cancel",Size=new System.Drawing.Size(100,34)}; cancel.Click += delegate { Close(); }; actions.Controls.Add(save); actions.Controls.Add(cancel);
            layout.Controls.Add(actions); AcceptButton=save; CancelButton=cancel;
            save.Click += async delegate {
                // The flag and the disabled controls block a second save while the callback is
                // still awaited.
                if (saving) return; saving=true; save.Enabled=number.Enabled=false;
                // The entered number is normalized before the callback sees it; if the callback
                // throws, the message appears in the status label and the window stays open.
                try { await remember(DeviceNumbers.Normalize(number.Text)); DialogResult=System.Windows.Forms.DialogResult.OK; Close(); }
                catch (Exception ex) { status.Text=ex.Message; }
                finally { saving=false; save.Enabled=number.Enabled=true; }
            };
            // Closing is refused during a save unless it succeeded; a successful save sets OK
            // before Close, so that close goes through even though saving is still true.
            FormClosing += delegate(object s,FormClosingEventArgs e){ if(saving && DialogResult!=System.Windows.Forms.DialogResult.OK) e.Cancel=true; };
        }
    }
}
