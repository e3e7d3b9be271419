using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

namespace AldeVel
{
    // Mono mend: Mono's ServiceController throws NotImplementedException off Windows. The AldeVel code finds this
    // class before System.ServiceProcess.ServiceController; on Windows every member is the Service Control Manager's.
    // Elsewhere mono-service stands in for the SCM: Start runs the service key's ImagePath
    // (HKLM\SYSTEM\CurrentControlSet\Services\<name>) under mono-service, whose lock file
    // (<InstalledHost.Data>/<name>.lock, holding the service's pid) tells whether it runs; Stop sends SIGTERM.
    public sealed class ServiceController : System.ServiceProcess.ServiceController
    {
        static readonly bool scm = Environment.OSVersion.Platform == PlatformID.Win32NT;
        readonly string name;

        public ServiceController(string name) : base(name) { this.name = name; }

        string LockFile { get { return Path.Combine(InstalledHost.Data, name + ".lock"); } }

        public new ServiceControllerStatus Status
        {
            get
            {
                if (scm) return base.Status;
                Registered();
                int pid;
                return File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out pid) && Directory.Exists("/proc/" + pid)
                    ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public new void Refresh() { if (scm) base.Refresh(); }

        public new void Start()
        {
            if (scm) { base.Start(); return; }
            string image = Registered();
            if (Status != ServiceControllerStatus.Stopped) throw new InvalidOperationException("Cannot start service " + name + ": it is already running.");
            // As the mono-service script does, minus its word splitting of paths with spaces ("AldeVel Host.exe").
            string service = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "mono-service.exe");
            string script = "exec mono '" + service + "' -l:'" + LockFile + "' -n:" + name + " -d:'" + Path.GetDirectoryName(image) + "' '" + image + "' </dev/null >/dev/null 2>&1 &";
            Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + script + "\"") { UseShellExecute = false }).Dispose();
        }

        public new void Stop()
        {
            if (scm) { base.Stop(); return; }
            int pid;
            if (Status == ServiceControllerStatus.Running && int.TryParse(File.ReadAllText(LockFile).Trim(), out pid)) kill(pid, 15);
        }

        public new void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
        {
            if (scm) { base.WaitForStatus(desired, timeout); return; }
            for (Stopwatch watch = Stopwatch.StartNew(); Status != desired; System.Threading.Thread.Sleep(250))
                if (watch.Elapsed > timeout) throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
        }

        string Registered()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
                if (key == null || key.GetValue("ImagePath") == null) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
                else return Convert.ToString(key.GetValue("ImagePath")).Trim('"');
        }

        [DllImport("libc", SetLastError = true)] static extern int kill(int pid, int signal);
    }
}
