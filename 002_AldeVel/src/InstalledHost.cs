using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using AldeVel.Access;

namespace AldeVel
{
    // Paths and protection of the installed edition: the program folder, the user-readable Data folder
    // (status, incoming-access and file/chat policies) and the SYSTEM/Administrators-only Private folder.
    public static class InstalledHost
    {
        // Mono on Linux has no Program Files folder: %ProgramFiles% (else /opt) stands in for it there.
        internal static string ProgramFiles { get { string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); return path.Length > 0 ? path : Environment.GetEnvironmentVariable("ProgramFiles") ?? "/opt"; } }
        public static string Folder { get { return Path.Combine(ProgramFiles, "AldeVel"); } }
        public static string HostExe { get { return Path.Combine(Folder, "AldeVel Host.exe"); } }
        public static string Data { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AldeVelHostV2"); } }
        public static string Private { get { return Path.Combine(Data, "private"); } }
        public static string ConfigPath { get { return Path.Combine(Private, "host-config.json"); } }
        public static string StatusPath { get { return Path.Combine(Data, "status.json"); } }

        // Version 1 runs the imported portable identity; older hosts kept their own identity in "state".
        public static string IdentityStatePath(InstalledHostConfig config)
        {
            return Path.Combine(Private, config != null && config.identityStateVersion == 1 ? "portable-state" : "state");
        }

        // Elevated administrators and the service account (LocalSystem).
        public static bool IsAdmin
        {
            get
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static void RequireSystem()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                if (!identity.IsSystem) throw new IOException("AldeVel Host must run as the Windows service.");
        }

        // A rooted local path with no UNC prefix, alternate data stream or linked folder on the way.
        public static void NormalPath(string path)
        {
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || path.StartsWith(@"\\", StringComparison.Ordinal) ||
                path.IndexOf(':', Math.Min(2, path.Length)) >= 0 || Path.GetFullPath(path) != path)
                throw new IOException("AldeVel needs a normal local folder.");
            for (string part = path; !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part))
                if ((File.Exists(part) || Directory.Exists(part)) && (File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("AldeVel cannot use linked folders or files.");
        }

        // Creates the folder with a protected DACL: SYSTEM and Administrators, plus read for Users when usersRead.
        public static void ProtectFolder(string path, bool usersRead)
        {
            NormalPath(path);
            Directory.CreateDirectory(path);
            DirectorySecurity security = new DirectorySecurity();
            InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            foreach (FileSystemAccessRule rule in Rules(usersRead, inherit)) security.AddAccessRule(rule);
            Protect(security);
            try { Directory.SetAccessControl(path, security); }
            catch (PlatformNotSupportedException) { chmod(path, usersRead ? 0x1ED : 0x1C0); } // Mono: 0755 / 0700
        }

        public static void ProtectFile(string path, bool usersRead)
        {
            NormalPath(path);
            FileSecurity security = new FileSecurity();
            foreach (FileSystemAccessRule rule in Rules(usersRead, InheritanceFlags.None)) security.AddAccessRule(rule);
            Protect(security);
            try { File.SetAccessControl(path, security); }
            catch (PlatformNotSupportedException) { chmod(path, usersRead ? 0x1A4 : 0x180); } // Mono: 0644 / 0600
        }

        private static FileSystemAccessRule[] Rules(bool usersRead, InheritanceFlags inherit)
        {
            FileSystemAccessRule system = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow);
            FileSystemAccessRule admins = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow);
            if (!usersRead) return new[] { system, admins };
            return new[] { system, admins, new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow) };
        }

        private static void Protect(FileSystemSecurity security)
        {
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        }

        [DllImport("libc", SetLastError = true)] private static extern int chmod(string path, int mode);
        [DllImport("libc", SetLastError = true)] internal static extern int chown(string path, int owner, int group);

        public static InstalledHostConfig ReadConfig(string path)
        {
            NormalPath(path);
            if (new FileInfo(path).Length > 65536) throw new IOException("The host configuration is too large.");
            InstalledHostConfig config = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<InstalledHostConfig>(File.ReadAllText(path));
            if (config == null) throw new IOException("The host configuration is invalid.");
            return config;
        }

        // Status for the app (HostAvailability, HostStart): state, time, the identity and the PCs it serves.
        public static void WriteStatus(Peer connectedDevice, string state)
        {
            InstalledHostConfig config = File.Exists(ConfigPath) ? ReadConfig(ConfigPath) : null;
            InstalledHostStatus status = new InstalledHostStatus
            {
                state = state, updatedUtc = DateTime.UtcNow.ToString("o"), connectedDevice = connectedDevice,
                portablePeerId = config == null ? null : config.portablePeerId,
                allowed = config == null || !config.enabled || config.allowed == null ? new string[0] : config.allowed.Select(p => p.peerId).ToArray()
            };
            NormalPath(StatusPath);
            string temp = Path.Combine(Data, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(status), new UTF8Encoding(false));
                ProtectFile(temp, true);
                if (File.Exists(StatusPath)) File.Replace(temp, StatusPath, null); else File.Move(temp, StatusPath);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        // Stops the host service (its agent and broker end with it) before its configuration changes.
        public static void Stop()
        {
            using (ServiceController service = new ServiceController("AldeVelHost"))
            {
                if (service.Status == ServiceControllerStatus.Stopped) return;
                if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }
    }
}
