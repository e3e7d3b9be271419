/*
 * Checks DesktopOptionsStore against a scratch registry tree under the current user whose name
 * ends in a fresh GUID. It covers defaults, round trips through new store instances, rejection of
 * bad values, and startup registration and removal. It then hands the same store and pass callback
 * to RemoteForm.TestDesktopOptions. The tree is deleted in a finally block whatever the outcome.
 * Only a full pass writes the report file, and the method returns the number of passed checks.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Reflection;
namespace AldeVel
{
    public static class DesktopOptionsTests
    {
        public static int Run(string output)
        {
            int count = 0;
            List<string> lines = new List<string>();
            // A failed check throws with its name and stops the run, so count and lines only ever
            // hold passes.
            Action<bool, string> pass = (ok, name) => { if (!ok) throw new Exception(name); count++; lines.Add("PASS: " + name); };
            // The "N" format gives 32 hex digits without dashes, so every run uses its own key
            // tree. The executable path is this assembly's location.
            string root = "Software\\AldeVelOptionsTests\\" + Guid.NewGuid().ToString("N"), exe = Assembly.GetExecutingAssembly().Location;
            DesktopOptionsStore store = new DesktopOptionsStore(exe, root + "\\Options", root + "\\Run");
            try
            {
                pass(!store.StartWithWindows && !store.StartMinimised, "New installations opt into neither startup nor hidden launch");
                // Reading the defaults above must not have created the scratch root.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(root)) pass(key == null, "Reading defaults creates no registry entries");
                // An unrelated Run value, used later to prove that disabling deletes only the
                // AldeVel entry.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(root + "\\Run")) key.SetValue("Another app", "keep me");
                pass(store.SessionHours == 1, "Session length defaults to one hour");
                foreach (int hours in new[] { 0, 1, 4, 8 })
                {
                    store.SetSessionHours(hours);
                    // A fresh store proves the value comes back from the registry rather than from
                    // the instance.
                    pass(new DesktopOptionsStore(exe, root + "\\Options", root + "\\Run").SessionHours == hours, "Session length survives reopening: " + hours);
                }
                bool invalidSessionHours = false;
                try { store.SetSessionHours(-1); } catch (ArgumentOutOfRangeException) { invalidSessionHours = true; }
                // 8 is the last value the loop saved, so it must survive the rejected -1.
                pass(invalidSessionHours && store.SessionHours == 8, "Invalid session limit does not replace a saved choice");
                // An int passed to SetValue is stored as a DWORD, so this tests an out-of-range
                // value of the correct type.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(root + "\\Options")) key.SetValue("SessionHours", 99);
                pass(store.SessionHours == 1, "Invalid saved session limit falls back to one hour");
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(root + "\\Options")) key.SetValue("SessionHours", "bad");
                pass(store.SessionHours == 1, "Incorrect registry type falls back to one hour");
                store.SetSessionHours(1);
                store.SetStartWithWindows(true);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(root + "\\Run"))
                    pass((string)key.GetValue("AldeVel") == "\"" + exe + "\" --startup", "Windows startup command quotes the complete executable path and passes the startup flag");
                store.SetStartMinimised(true);
                DesktopOptionsStore reopened = new DesktopOptionsStore(exe, root + "\\Options", root + "\\Run");
                pass(reopened.StartWithWindows && reopened.StartMinimised, "Both preferences survive reopening the settings store");
                // Simulates an entry left by a copy in another folder.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(root + "\\Run")) key.SetValue("AldeVel", "\"C:\\Old folder\\AldeVel.exe\" --startup");
                pass(!store.StartWithWindows, "A startup entry for another app location is not shown as enabled for this copy");
                store.SetStartWithWindows(true);
                pass(store.StartWithWindows, "Explicitly enabling startup repairs an outdated location");
                store.SetStartWithWindows(false);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(root + "\\Run"))
                    pass(key.GetValue("AldeVel") == null && (string)key.GetValue("Another app") == "keep me", "Disabling startup removes only the AldeVel entry");
                pass(store.StartMinimised, "Startup and minimised launch preferences are independent");
                store.SetStartMinimised(false);
                RemoteForm.TestDesktopOptions(store, pass, output);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(root, false); }
            File.WriteAllText(Path.Combine(output, "DESKTOP-OPTIONS-CHECKS.txt"), string.Join("\r\n", lines) + "\r\nTests used isolated HKCU test keys; Windows startup registration was not changed.\r\n");
            return count;
        }
    }
}
