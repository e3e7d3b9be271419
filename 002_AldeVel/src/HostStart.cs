using AldeVel.Access;
using System;
using System.ServiceProcess;

namespace AldeVel
{
    internal static class HostStart
    {
        internal static bool RegisteredHost()
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\AldeVelHost"))
            {
                return key != null && string.Equals(Convert.ToString(key.GetValue("ImagePath")).Trim(new char[] { '"' }), InstalledHost.HostExe, StringComparison.OrdinalIgnoreCase);
            }
        }

        internal static bool HasSavedAccess(InstalledHostStatus status, string peer)
        {
            return status != null && !string.IsNullOrEmpty(peer) && status.portablePeerId == peer && status.allowed != null && status.allowed.Length > 0;
        }

        internal static ServiceControllerStatus? ReadState(string peer)
        {
            try
            {
                if (!RegisteredHost()) return null;
                InstalledHost.NormalPath(InstalledHost.StatusPath);
                if (new System.IO.FileInfo(InstalledHost.StatusPath).Length > (64 << 10)) return null;
                InstalledHostStatus status = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 64 << 10 }.Deserialize<InstalledHostStatus>(System.IO.File.ReadAllText(InstalledHost.StatusPath));
                if (!HasSavedAccess(status, peer)) return null;
                using (ServiceController service = new ServiceController("AldeVelHost")) return service.Status;
            }
            catch { return null; }
        }

        internal static void Validate(InstalledHostConfig config, string peer)
        {
            if (config == null) throw new System.IO.IOException("Set up Windows sign-in access in Access permissions first.");
            config.Validate();
            if (!config.enabled) throw new System.IO.IOException("Windows sign-in access is disabled. Enable it in Access permissions first.");
            if (string.IsNullOrEmpty(peer) || config.portablePeerId != peer) throw new System.IO.IOException("This app does not own the saved Windows sign-in settings.");
        }

        internal static void StartExisting(string peer, Func<InstalledHostConfig> read, Func<ServiceControllerStatus> status, Action start, Action<ServiceControllerStatus> wait)
        {
            Validate(read(), peer);
            ServiceControllerStatus state = status();
            if (state == ServiceControllerStatus.StopPending) { wait(ServiceControllerStatus.Stopped); Validate(read(), peer); state = status(); }
            if (state == ServiceControllerStatus.Running) return;
            if (state == ServiceControllerStatus.StartPending) { wait(ServiceControllerStatus.Running); return; }
            if (state != ServiceControllerStatus.Stopped) throw new System.IO.IOException("The host is not stopped. Check its status in Windows Services.");
            Validate(read(), peer);
            start();
            wait(ServiceControllerStatus.Running);
        }

        internal static void Run(string peer)
        {
            HostRuntime.RequireSettingsLocation();
            if (!RegisteredHost()) throw new System.IO.IOException("Repair the AldeVel installation before starting its host.");
            using (ServiceController service = new ServiceController("AldeVelHost")) StartExisting(peer, () => InstalledHost.ReadConfig(InstalledHost.ConfigPath), () => { service.Refresh(); return service.Status; }, () => { HostDiagnostics.Write("host-start-requested", null, null); service.Start(); }, state => service.WaitForStatus(state, TimeSpan.FromSeconds(30)));
            HostDiagnostics.Write("host-start-completed", null, null);
        }
    }
}
