using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace AldeVel
{
    // The Windows service AldeVelHost (AldeVel Host.exe, LocalSystem, session 0). With remote access enabled it keeps one
    // desktop agent running in the console session, starting a new one when the session changes or the agent ends,
    // and sends Ctrl+Alt+Delete for it; otherwise it reports that remote access is disabled.
    public sealed class InstalledHostService : ServiceBase
    {
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        Thread worker;

        public InstalledHostService(bool autoLog)
        {
            ServiceName = "AldeVelHost";
            AutoLog = autoLog;
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            stop.Reset();
            worker = new Thread(Run) { IsBackground = true, Name = "AldeVel host" };
            worker.Start();
        }

        protected override void OnStop()
        {
            stop.Set();
            if (worker != null) worker.Join(30000);
        }

        protected override void OnShutdown() { OnStop(); }

        void Run()
        {
            HostDiagnostics.Write("service-started");
            try
            {
                InstalledHostConfig config = File.Exists(InstalledHost.ConfigPath) ? InstalledHost.ReadConfig(InstalledHost.ConfigPath) : null;
                if (config != null) config.Validate();
                if (config == null || !config.enabled) { InstalledHost.WriteStatus(null, "Remote access is disabled"); stop.WaitOne(); return; }
                InstalledHostAgent.Link agent = null;
                int delay = 0;
                try
                {
                    while (!stop.WaitOne(delay))
                    {
                        delay = 1000;
                        uint session = InstalledHostNative.WTSGetActiveConsoleSessionId();
                        if (agent != null && !agent.Exited && agent.Session == session) continue;
                        if (agent != null) { if (agent.Session == session) delay = 5000; agent.Dispose(); agent = null; HostDiagnostics.Write("agent-ended"); continue; }
                        if (session == uint.MaxValue) { InstalledHost.WriteStatus(null, "Windows is switching desktops"); continue; }
                        try { InstalledHost.WriteStatus(null, "Starting approved remote access"); agent = new InstalledHostAgent.Link(session); }
                        catch (Exception error) { HostDiagnostics.Write("agent-start-failed", error); delay = 5000; }
                    }
                }
                finally { if (agent != null) agent.Dispose(); }
                InstalledHost.WriteStatus(null, "Remote access is stopped");
                HostDiagnostics.Write("service-stopped");
            }
            catch (Exception error)
            {
                HostDiagnostics.Write("service-failed", error);
                try { InstalledHost.WriteStatus(null, "Remote access could not start"); } catch { }
            }
        }
    }
}
