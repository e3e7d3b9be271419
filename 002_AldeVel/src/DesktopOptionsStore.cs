/*
 * Keeps per-user desktop preferences in the current-user registry hive. A settings key holds DWORD
 * flags, the session length, a window placement string and column widths. A Run key holds the
 * Windows startup command. Reads open keys read-only and return defaults when the key or value is
 * absent, so they create nothing; writes create the key on demand. The startup command is the
 * quoted full executable path plus "--startup". SetStartWithWindows writes it to both the Run key
 * and a StartupCommand value, and RepairStartupLocation uses that record to repoint an entry it
 * wrote once the old executable has gone.
 */
using System;
using System.IO;
using Microsoft.Win32;
namespace AldeVel
{
    public sealed class DesktopOptionsStore
    {
        /// <summary>
        /// Value name under the Run key; with ".exe" appended it is also the file name
        /// RepairStartupLocation accepts as this application's.
        /// </summary>
        private const string RunName = "AldeVel";
        private readonly string executable;
        private readonly string settingsKey;
        private readonly string runKey;
        public DesktopOptionsStore(string exe, string settingsPath = null, string runPath = null)
        {
            executable = Path.GetFullPath(exe);
            // The path is later wrapped in quotes inside Command, so an embedded quote would split
            // the command line; such paths are refused here.
            if (executable.IndexOf('"') >= 0)
                throw new IOException("Invalid application path.");
            // Optional key paths let callers redirect both keys, as the tests do with scratch
            // keys.
            settingsKey = settingsPath ?? @"Software\DorbeDor\AldeVel";
            runKey = runPath ?? @"Software\Microsoft\Windows\CurrentVersion\Run";
        }
        /// <summary>
        /// For C:\Apps\AldeVel.exe this yields "C:\Apps\AldeVel.exe" --startup, quotes included.
        /// </summary>
        internal string Command { get { return "\"" + executable + "\" --startup"; } }
        public bool StartWithWindows
        {
            get
            {
                // Case-insensitive comparison with the full command, so an entry pointing at
                // another copy's path reads as disabled.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey))
                    return k != null && string.Equals(k.GetValue(RunName) as string, Command, StringComparison.OrdinalIgnoreCase);
            }
        }
        public bool MinimiseAfterUpdate
        {
            get
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(settingsKey))
                    return k != null && object.Equals(k.GetValue("MinimiseAfterUpdate"), 1);
            }
        }
        public void SetMinimiseAfterUpdate(bool enabled)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(settingsKey))
                k.SetValue("MinimiseAfterUpdate", enabled ? 1 : 0, RegistryValueKind.DWord);
        }
        public bool StartMinimised
        {
            get
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(settingsKey))
                    return k != null && object.Equals(k.GetValue("StartMinimised"), 1);
            }
        }
        public void SetStartWithWindows(bool enabled)
        {
            if (enabled)
            {
                // Refuses to register a command that would point at a file that is not there.
                if (!File.Exists(executable))
                    throw new IOException("The AldeVel executable could not be found. Reopen it from its current folder.");
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(runKey)) k.SetValue(RunName, Command, RegistryValueKind.String);
                // The recorded copy lets RepairStartupLocation tell an entry this store wrote from
                // one written by something else.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(settingsKey)) k.SetValue("StartupCommand", Command, RegistryValueKind.String);
            }
            else using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey, true)) if (k != null) k.DeleteValue(RunName, false);
        }
        /// <summary>
        /// Returns true only when it rewrote the Run entry to the current Command; every other
        /// outcome leaves the registry untouched and returns false.
        /// </summary>
        public bool RepairStartupLocation()
        {
            string current;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey)) current = k == null ? null : k.GetValue(RunName) as string;
            const string suffix = "\" --startup";
            string path;
            // Bails out when there is no entry, the entry already matches, the current executable
            // is missing, or the entry is not exactly quote, path, quote, " --startup". The length
            // test keeps the extracted path at least one character long.
            if (string.IsNullOrEmpty(current) || string.Equals(current, Command, StringComparison.OrdinalIgnoreCase) || !File.Exists(executable)
                || !current.StartsWith("\"", StringComparison.Ordinal) || !current.EndsWith(suffix, StringComparison.Ordinal) || current.Length <= suffix.Length + 1)
                return false;
            // Strips the leading quote and the 11-character suffix: "\"C:\Old\AldeVel.exe\"
            // --startup" gives C:\Old\AldeVel.exe.
            path = current.Substring(1, current.Length - suffix.Length - 1);
            if (path.IndexOf('"') >= 0 || !Path.IsPathRooted(path)) return false;
            try
            {
                // The old path must already be in normalised absolute form and name an .exe.
                // GetFullPath throws the two caught exceptions on malformed paths, which also
                // count as "not ours".
                if (!string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase)
                    || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            string recorded;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(settingsKey)) recorded = k == null ? null : k.GetValue("StartupCommand") as string;
            string previousExecutable = Path.GetFileName(path);
            // Ownership holds when the entry equals the recorded command, or when the old file
            // name is AldeVel.exe even without a record.
            bool enabledByAldeVel = string.Equals(current, recorded, StringComparison.OrdinalIgnoreCase)
                || string.Equals(previousExecutable, RunName + ".exe", StringComparison.OrdinalIgnoreCase);
            if (!enabledByAldeVel) return false;
            // If the old file still exists, it is left alone. Only not-found errors let repair
            // continue; any other exception propagates to the caller.
            try { File.GetAttributes(path); return false; }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey, true))
            {
                // Re-reads the entry through the writable handle and aborts if it changed since
                // the first read, so a concurrent edit is not overwritten.
                if (k == null || !string.Equals(k.GetValue(RunName) as string, current, StringComparison.Ordinal)) return false;
                k.SetValue(RunName, Command, RegistryValueKind.String);
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(settingsKey)) k.SetValue("StartupCommand", Command, RegistryValueKind.String);
            return true;
        }
        /// <summary>
        /// Allowed session lengths in hours are 0, 1, 4 and 8; the setter and the getter share this
        /// check.
        /// </summary>
        public static bool ValidSessionHours(int hours) { return hours == 0 || hours == 1 || hours == 4 || hours == 8; }
        public int SessionHours
        {
            // Falls back to 1 when the key or value is missing, is not a DWORD, or holds a length
            // outside the allowed set.
            get { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(settingsKey)) { object v = k == null ? null : k.GetValue("SessionHours"); return v is int && ValidSessionHours((int)v) ? (int)v : 1; } }
        }
        public void SetSessionHours(int hours)
        {
            // Throws before opening the key, so an invalid request leaves the saved value
            // unchanged.
            if (!ValidSessionHours(hours)) throw new ArgumentOutOfRangeException("hours");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(settingsKey)) k.SetValue("SessionHours", hours, RegistryValueKind.DWord);
        }
        public string LoadMainWindow()
        {
            // Returns null when nothing was saved; the placement string is stored and returned as
            // is.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(settingsKey)) return k == null ? null : k.GetValue("MainWindowPlacement") as string;
        }
        public void SaveMainWindow(string placement)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(settingsKey)) k.SetValue("MainWindowPlacement", placement, RegistryValueKind.String);
        }
        /// <summary>
        /// Widths are stored as four comma-separated integers, such as "120,80,300,90". Any other
        /// count, a non-number, or a width outside 24 to 4096 makes the whole result null.
        /// </summary>
        public int[] LoadPcColumnWidths()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(settingsKey))
            {
                string s = k == null ? null : k.GetValue("PcColumnWidths") as string;
                if (s == null) return null;
                string[] parts = s.Split(',');
                if (parts.Length != 4) return null;
                int[] widths = new int[4];
                for (int i = 0; i < 4; i++)
                    if (!int.TryParse(parts[i], out widths[i]) || widths[i] < 24 || widths[i] > 4096) return null;
                return widths;
            }
        }
        public void SavePcColumnWidths(int[] widths)
        {
            if (widths == null || widths.Length != 4) throw new ArgumentException("Invalid column widths");
            string[] values = new string[4];
            for (int i = 0; i < widths.Length; i++)
            {
                // Validation finishes before the key is opened, so a bad entry throws without
                // writing anything.
                if (widths[i] < 24 || widths[i] > 4096) throw new ArgumentException("Invalid column width");
                // Invariant culture keeps the digits free of culture-specific formatting so the
                // TryParse in LoadPcColumnWidths reads them back.
                values[i] = widths[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(settingsKey)) k.SetValue("PcColumnWidths", string.Join(",", values), RegistryValueKind.String);
        }
        public void SetStartMinimised(bool enabled)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(settingsKey)) k.SetValue("StartMinimised", enabled ? 1 : 0, RegistryValueKind.DWord);
        }
    }
}
