/*
 * Keeps each PC's file-transfer permission in file-access.json beside the incoming-access state
 * file, with the same format and rules as the chat permissions. Keys are "public:" plus 64 hex
 * digits, and values are 0 (ask each time), 1 (allow automatically) or 2 (block). Read validates
 * the whole file. Mode and ConsumePendingRemember answer for one peer and block on any read
 * failure, while Load and Save exchange values with PcAccess rows. ReceivePath chooses where an
 * accepted file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace AldeVel
{
    public static class FileAccessPolicy
    {
        public static string PathName { get { return Path.Combine(Path.GetDirectoryName(IncomingAccess.StatePath), "file-access.json"); } }

        /// <summary>The mode "Allow automatically": files are saved without asking, while this app is open.</summary>
        public const int AcceptAttended = 1;

        public static string Name(int mode) { return mode==AcceptAttended ? "Allow automatically" : mode==2 ? "Block" : "Ask each time"; }

        public static Dictionary<string,int> Read()
        {
            UpdateInstaller.RequireNormalPath(PathName, false);
            if (!File.Exists(PathName)) return new Dictionary<string,int>();
            if (new FileInfo(PathName).Length > 65536) throw new IOException("File permissions are invalid.");
            Dictionary<string,int> values = new JavaScriptSerializer().Deserialize<Dictionary<string,int>>(File.ReadAllText(PathName));
            if(values==null || values.Count>1000) throw new IOException("File permissions are invalid.");
            // One bad key or value rejects the entire file rather than skipping that entry.
            foreach(KeyValuePair<string,int> item in values) if(!Regex.IsMatch(item.Key,"^public:[a-f0-9]{64}$") || item.Value<0 || item.Value>2) throw new IOException("File permissions are invalid.");
            return values;
        }

        /// <summary>
        /// Returns 0 for a peer with no entry, and 2 when the file cannot be read or fails
        /// validation.
        /// </summary>
        public static int Mode(string peer) { int mode; try { return Read().TryGetValue(peer ?? "", out mode) ? mode : 0; } catch { return 2; } }

        public static void Load(List<PcAccess> rows)
        {
            Dictionary<string,int> values=Read(); int mode;
            foreach(PcAccess row in rows) row.Files=values.TryGetValue(row.Pc.peerId,out mode)?mode:0;
        }

        public static void Save(List<PcAccess> rows)
        {
            if(!InstalledHost.IsAdmin) throw new IOException("Administrator approval is required to change file permissions.");
            HostRuntime.InitializeStorage(); Dictionary<string,int> values=Read();
            // Existing entries for PCs not in rows are kept. Removed rows are stored as 2,
            // whatever their Files value is.
            foreach(PcAccess row in rows){ if(row.Files<0 || row.Files>2) throw new IOException("Invalid file permission."); if(Regex.IsMatch(row.Pc.peerId,"^public:[a-f0-9]{64}$")) values[row.Pc.peerId]=row.Removed?2:row.Files; }
            UpdateInstaller.RequireNormalPath(PathName, false); Directory.CreateDirectory(Path.GetDirectoryName(PathName));
            string temp=PathName+"."+Guid.NewGuid().ToString("N")+".tmp";
            // The UTF-8 byte limit matches Read's 65536-byte file limit, so anything saved here
            // can be read back. The temp file is swapped in with File.Replace or File.Move, and
            // the finally block deletes it if it is left over.
            try{ string text=new JavaScriptSerializer().Serialize(values); if(System.Text.Encoding.UTF8.GetByteCount(text)>65536) throw new IOException("Too many saved file permissions."); File.WriteAllText(temp,text); InstalledHost.ProtectFile(temp,true); if(File.Exists(PathName)) File.Replace(temp,PathName,null); else File.Move(temp,PathName);}
            finally{ if(File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>Called once a file offer was accepted in the consent window; true lets the window close.
        /// The consent window asks for this one transfer only, so no per-device choice is pending to be saved.</summary>
        public static bool ConsumePendingRemember(string peer) { return Mode(peer) != 2; }

        /// <summary>
        /// Rejects names that are blank, contain a directory part or hold characters invalid in
        /// file names, so the returned path stays inside the new folder. Each call creates its own
        /// subfolder of "AldeVel Received Files" in the user's Documents folder. The subfolder is
        /// named with the local time plus 12 hex digits of a new GUID, so two transfers of files
        /// with the same name do not overwrite each other.
        /// </summary>
        public static string ReceivePath(string name)
        {
            if(string.IsNullOrWhiteSpace(name) || Path.GetFileName(name)!=name || name.IndexOfAny(Path.GetInvalidFileNameChars())>=0) throw new IOException("Invalid file name.");
            string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AldeVel Received Files"); UpdateInstaller.RequireNormalPath(folder, false); Directory.CreateDirectory(folder);
            string batch=Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")+"_"+Guid.NewGuid().ToString("N").Substring(0,12)); Directory.CreateDirectory(batch);
            UpdateInstaller.RequireNormalPath(batch, true); return Path.Combine(batch,name);
        }
    }
}
