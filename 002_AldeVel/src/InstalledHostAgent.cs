using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AldeVel
{
    // The desktop agent: AldeVel.exe --host-agent <pipe> <service pid>, started by the host service as SYSTEM in the
    // console session (Link below is the service's end). It runs the installed identity's helper, approves the allowed
    // PCs, captures and controls the input desktop (the sign-in screen too), serves the signed-in user's
    // clipboard/consent broker and writes the host status. Ctrl+Alt+Delete goes back through the pipe to the service,
    // the only place Windows accepts it from.
    public static class InstalledHostAgent
    {
        public static int Run(string pipe, int owner)
        {
            try
            {
                InstalledHost.RequireSystem();
                if (!Regex.IsMatch(pipe ?? "", "^AldeVelAgent-[a-f0-9]{32}$")) throw new IOException("The desktop agent can only be started by AldeVel Host.");
                using (NamedPipeClientStream service = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    service.Connect(10000);
                    uint server;
                    if (!InstalledHostNative.GetNamedPipeServerProcessId(service.SafePipeHandle, out server) || server != owner) throw new IOException("Invalid host service.");
                    InstalledHostConfig config = InstalledHost.ReadConfig(InstalledHost.ConfigPath);
                    config.Validate();
                    if (!config.enabled) throw new IOException("Remote access is disabled.");
                    HostDiagnostics.Write("agent-started");
                    using (Session host = new Session(config, service, owner)) host.Run();
                }
                return 0;
            }
            catch (Exception error) { HostRuntime.AgentFailure(error); return 1; }
        }

        sealed class Session : IDisposable
        {
            readonly InstalledHostConfig config;
            readonly int owner;
            readonly Engine engine;
            readonly InputInjector injector;
            readonly InputPump pump;
            readonly ClipboardBrokerServer broker;
            readonly ScreenTileEncoder encoder = new ScreenTileEncoder();
            readonly StreamReader reader;
            readonly StreamWriter writer;
            readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
            readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = BrokerWire.Limit };
            volatile ScreenInfo sharing;
            string approved, controlApproved, controlEpoch;
            Rectangle display = Screen.PrimaryScreen.Bounds, desktop = SystemInformation.VirtualScreen;
            long nextCapture, nextStatus;

            internal Session(InstalledHostConfig config, Stream service, int owner)
            {
                this.config = config; this.owner = owner;
                reader = new StreamReader(service, new UTF8Encoding(false), false, 4096, true);
                writer = new StreamWriter(service, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
                engine = new Engine(InstalledHost.IdentityStatePath(config));
                injector = new InputInjector(new NativeInputSink(FollowDesktop), null, null, true, epoch => StopControl(epoch, "Control stopped because input timed out."));
                pump = new InputPump(injector, Poll, () => broker.Controls(sharing), StopControl, epoch => Interlocked.Exchange(ref nextCapture, 0));
                broker = new ClipboardBrokerServer(engine, config, (epoch, key) => injector.Apply(epoch, ClipboardRules.Shortcut(key)));
            }

            static long Now() { return Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency; }

            static bool FollowDesktop()
            {
                try { InstalledHostNative.FollowInputDesktop(); return true; }
                catch (Win32Exception) { return false; }
            }

            internal void Run()
            {
                engine.Call<Snapshot>(new
                {
                    command = "start", statePath = IncomingAccess.StatePath, kind = "host", available = true, sessionHours = config.sessionHours, pcName = config.name,
                    connectionService = config.service.url, enrollmentKey = config.service.enrollmentKey, secureAttention = global::AldeVel.SecureAttention.Available()
                }).GetAwaiter().GetResult();
                while (ServiceRuns())
                {
                    Snapshot status = engine.Call<Snapshot>(new { command = "status" }).GetAwaiter().GetResult();
                    sharing = status.sharing;
                    Approve(status);
                    FollowControl(status);
                    Capture(status);
                    if (Now() >= nextStatus) { WriteStatus(status); nextStatus = Now() + 1000; }
                    Thread.Sleep((int)Math.Max(10, Math.Min(250, Interlocked.Read(ref nextCapture) - Now())));
                }
            }

            bool ServiceRuns()
            {
                try { using (Process service = Process.GetProcessById(owner)) return !service.HasExited; }
                catch (ArgumentException) { return false; }
            }

            // The allowed PCs connect and take control without anyone at this PC; others go to the user's broker prompt.
            void Approve(Snapshot status)
            {
                ScreenInfo pending = status.pending;
                if (pending != null && !status.requestsPaused && config.Allows(pending.peerId) && pending.id != approved)
                {
                    approved = pending.id;
                    engine.Call<object>(new { command = "screen-approve-control", id = pending.id, sessionHours = config.HoursFor(pending.peerId) }).GetAwaiter().GetResult();
                }
                ControlInfo control = status.sharing == null ? null : status.sharing.control;
                if (control != null && !control.allowed && !string.IsNullOrEmpty(control.requested) && control.requested != controlApproved && config.Allows(status.sharing.peerId))
                {
                    controlApproved = control.requested;
                    engine.Call<object>(new { command = "control-approve", id = status.sharing.id, requestId = control.requested }).GetAwaiter().GetResult();
                }
            }

            void FollowControl(Snapshot status)
            {
                ControlInfo control = status.sharing == null ? null : status.sharing.control;
                bool active = ClipboardBrokerServer.Active(status, config) || (broker.Controls(status.sharing) && control != null && control.allowed && !string.IsNullOrEmpty(control.epoch) && !status.requestsPaused);
                if (active && control.epoch != controlEpoch) { controlEpoch = control.epoch; pump.Start(status.sharing.id, control.epoch, display, desktop); }
                else if (!active && controlEpoch != null) { controlEpoch = null; pump.Stop(); }
            }

            // The input desktop, paced by the size of the last frame.
            void Capture(Snapshot status)
            {
                ScreenInfo shared = status.sharing;
                if (shared == null || !broker.Allows(shared) || Now() < Interlocked.Read(ref nextCapture)) return;
                try
                {
                    if (!FollowDesktop()) throw new IOException("The input desktop is unavailable.");
                    display = Screen.PrimaryScreen.Bounds; desktop = SystemInformation.VirtualScreen;
                    CapturedFrame frame;
                    using (Bitmap bitmap = new Bitmap(display.Width, display.Height, PixelFormat.Format24bppRgb))
                    {
                        using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(display.Location, Point.Empty, display.Size, CopyPixelOperation.SourceCopy);
                        frame = encoder.Encode(bitmap, shared.quality ?? "high");
                        frame.Cursor = RemoteCursor.Sample(display);
                    }
                    engine.PublishFrame(shared.id, frame).GetAwaiter().GetResult();
                    Interlocked.Exchange(ref nextCapture, Now() + HostRuntime.CaptureSpacing(frame.Bytes.Length));
                }
                catch (Exception error) { HostDiagnostics.Write("agent-capture-failed", error); Interlocked.Exchange(ref nextCapture, Now() + 1000); }
            }

            // Viewer input; Ctrl+Alt+Delete is sent by the service.
            async Task<HostInput> Poll(string id, string epoch)
            {
                HostInput input = await engine.InputCall<HostInput>(new { command = "control-poll", id, epoch }).ConfigureAwait(false);
                if (input != null && input.events != null && input.events.Any(e => e != null && e.kind == "sas"))
                {
                    input.events = input.events.Where(e => e == null || e.kind != "sas").ToArray();
                    await SecureAttention().ConfigureAwait(false);
                }
                return input;
            }

            async Task SecureAttention()
            {
                await gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    await writer.WriteLineAsync(json.Serialize(new { command = "secure-attention" })).ConfigureAwait(false);
                    Task<string> read = BrokerWire.Read(reader);
                    if (await Task.WhenAny(read, Task.Delay(30000)).ConfigureAwait(false) != read) throw new IOException("The host service stopped responding.");
                    Reply<object> reply = json.Deserialize<Reply<object>>(await read.ConfigureAwait(false));
                    if (reply == null || !reply.ok) throw new IOException(reply == null ? "No service reply" : reply.error);
                }
                catch (Exception error) { HostDiagnostics.Write("agent-secure-attention-failed", error); }
                finally { gate.Release(); }
            }

            void StopControl(string epoch, string error)
            {
                ScreenInfo shared = sharing;
                if (shared != null) engine.InputCall<object>(new { command = "control-stop", id = shared.id, epoch, message = error }).ContinueWith(t => HostDiagnostics.Write("agent-control-stop-failed", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }

            void WriteStatus(Snapshot status)
            {
                bool connected = status.sharing != null && broker.Allows(status.sharing);
                string state = status.requestsPaused ? "Incoming connections paused" : connected ? "Connected to an approved PC" :
                    !InstalledHostNative.IsActiveDesktop("Default") ? "Windows is switching desktops" : status.state == "Running" ? "Online" : "Connecting to the network";
                try { InstalledHost.WriteStatus(connected ? new Peer { peerId = status.sharing.peerId, name = status.sharing.peer } : null, state); }
                catch (Exception error) { HostDiagnostics.Write("agent-status-failed", error); }
            }

            public void Dispose()
            {
                pump.Stop();
                broker.Dispose();
                injector.Dispose();
                engine.Dispose();
            }
        }

        // The service's end: starts the agent in a console session and sends Ctrl+Alt+Delete for it.
        internal sealed class Link : IDisposable
        {
            internal readonly uint Session;
            readonly NamedPipeServerStream pipe;
            readonly InstalledHostNative.Child child;
            readonly Task worker;

            internal Link(uint session)
            {
                Session = session;
                string name = "AldeVelAgent-" + Guid.NewGuid().ToString("N");
                PipeSecurity security = new PipeSecurity();
                security.SetAccessRuleProtection(true, false);
                security.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                // Mono mend: Mono's pipes (Unix sockets) take no Windows ACL; the socket stays the service's (root's).
                pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096,
                    Environment.OSVersion.Platform == PlatformID.Win32NT ? security : null);
                try
                {
                    IAsyncResult connect = pipe.BeginWaitForConnection(null, null);
                    child = InstalledHostNative.StartAgent(session, name, Process.GetCurrentProcess().Id);
                    if (!connect.AsyncWaitHandle.WaitOne(30000)) throw new IOException("The desktop agent did not start.");
                    pipe.EndWaitForConnection(connect);
                    uint client;
                    if (!InstalledHostNative.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out client) || client != child.Id) throw new IOException("Unexpected desktop agent.");
                    worker = Task.Run(new Action(Serve));
                }
                catch { if (child != null) child.Dispose(); pipe.Dispose(); throw; }
            }

            internal bool Exited { get { return worker.IsCompleted || child.Exited; } }

            void Serve()
            {
                JavaScriptSerializer json = new JavaScriptSerializer();
                try
                {
                    using (StreamReader reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true))
                    using (StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                        while (true)
                        {
                            Dictionary<string, object> request = json.Deserialize<Dictionary<string, object>>(BrokerWire.Read(reader).GetAwaiter().GetResult());
                            object reply;
                            try
                            {
                                if (request == null || BrokerWire.Field(request, "command") != "secure-attention") throw new IOException("Unsupported agent request.");
                                global::AldeVel.SecureAttention.Send(Session);
                                HostDiagnostics.Write("secure-attention-sent");
                                reply = new { ok = true };
                            }
                            catch (Exception error) { HostDiagnostics.Write("secure-attention-failed", error); reply = new { ok = false, error = error.Message }; }
                            writer.WriteLine(json.Serialize(reply));
                        }
                }
                catch (Exception error) { if (!(error is EndOfStreamException || error is ObjectDisposedException)) HostDiagnostics.Write("agent-link-failed", error); }
            }

            public void Dispose()
            {
                child.Dispose();
                pipe.Dispose();
                worker.Wait(2000);
            }
        }
    }
}
