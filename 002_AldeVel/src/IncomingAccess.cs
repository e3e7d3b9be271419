/*
 * Records whether incoming access is paused, in a small text file under InstalledHost.Data that
 * holds "active" or "paused". IsPaused reads it through Read, and SetPaused writes it through
 * Write after an administrator check.
 */
using System;
using System.IO;

namespace AldeVel
{
    public static class IncomingAccess
    {
        public static string StatePath { get { return Path.Combine(InstalledHost.Data, "incoming-access.state"); } }

        public static bool IsPaused { get { return Read(StatePath); } }

        // Fail closed: unreadable or unexpected data means incoming access is paused.
        internal static bool Read(string path)
        {
            try {
                UpdateInstaller.RequireNormalPath(path, false);
                // No file means access was never paused. A file over 32 bytes, any content other
                // than "active" after trimming, or any exception counts as paused.
                if (!File.Exists(path)) return false;
                if (new FileInfo(path).Length > 32) return true;
                return File.ReadAllText(path).Trim() != "active";
            } catch { return true; }
        }

        public static void SetPaused(bool paused)
        {
            if (!InstalledHost.IsAdmin)
                throw new IOException("Open Access permissions and approve Windows to change incoming access.");
            HostRuntime.InitializeStorage();
            Write(StatePath, paused);
        }

        internal static void Write(string path, bool paused)
        {
            UpdateInstaller.RequireNormalPath(path, false);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temp file sits in the target folder so that File.Replace or File.Move can swap
            // it in. Only the real state file gets ProtectFile.
            string temp = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
            try {
                File.WriteAllText(temp, paused ? "paused\n" : "active\n");
                if (string.Equals(path, StatePath, StringComparison.OrdinalIgnoreCase)) InstalledHost.ProtectFile(temp, true);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
