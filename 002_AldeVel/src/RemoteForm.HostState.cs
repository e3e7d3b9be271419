/*
 * Keeps the form in step with a local broker and with the Windows sign-in host service for the
 * current peer. PollClipboardBroker reads a broker status snapshot, updates the clipboard, banner
 * and file views from it, and either asks for consent or auto-approves quick requests from trusted
 * PCs. RefreshHostState reads the host service state off the UI thread, and StartHostFromConsole
 * runs an elevated settings command to start a stopped host. The brokerPolling, checkingHost and
 * startingHost flags stop overlapping runs. StartHostFromConsole acts only after RefreshHostState
 * has recorded a Stopped state for the same peer id.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.Windows.Automation;
using System.Windows.Forms;

namespace AldeVel
{
    public sealed partial class RemoteForm : Form
    {
        async Task PollClipboardBroker()
        {
            // Guard against overlapping polls; the finally block clears the flag whatever the
            // outcome.
            if (brokerPolling || closing) return;
            brokerPolling = true;
            try
            {
                var snapshot = await engine.Call<Snapshot>(new { command = "broker-status" });
                // The epoch is null when there is no sharing or no control object, so losing
                // control also counts as a change below.
                var localEpoch = snapshot.sharing == null || snapshot.sharing.control == null ? null : snapshot.sharing.control.epoch;
                // A changed control epoch drops pending and deferred clipboard work and restarts
                // the watcher from the current file clipboard sequence.
                if (localEpoch != localControlEpoch)
                {
                    CancelClipboard();
                    ClearDeferredClipboard();
                    hostClipboardWatch.Reset(null, fileClipboard.Sequence);
                }
                // An auto-approved session is kept only while its sharing id is unchanged, the app
                // window is open, and the peer is still a trusted PC with the same display that
                // was approved.
                if (appAutoSession != null)
                {
                    var trustedPcs = new TrustedPcStore(null);
                    bool appOpen = AppWindowOpen();
                    // If the sharing id no longer matches, the session is only forgotten, not
                    // stopped.
                    if (snapshot.sharing == null || snapshot.sharing.id != appAutoSession)
                        appAutoSession = null;
                    else if (appOpen && trustedPcs.Find(snapshot.sharing.peerId) != null && trustedPcs.Find(snapshot.sharing.peerId).display == appAutoDisplay) { }
                    else
                    {
                        // The early return leaves current, the banner and the consent state
                        // untouched for this poll; the next poll sees the stopped session.
                        await engine.Call<object>(new { command = "broker-stop", id = appAutoSession });
                        appAutoSession = null;
                        return;
                    }
                }
                current = snapshot; brokerSnapshot = snapshot;
                // Any broker state other than "Running" blocks the session.
                sessionBlocked = snapshot.state != "Running";
                approvedID = snapshot.sharing == null ? null : snapshot.sharing.id;
                localControlEpoch = localEpoch;
                // The banner exists only while the session runs and a sharing is approved.
                if (sessionBlocked || approvedID == null)
                {
                    if (banner != null) { banner.Dispose(); banner = null; }
                }
                else
                {
                    if (banner == null)
                    {
                        // The first callback cancels clipboard work and calls
                        // EndBrokerAccess(true); the second only calls EndBrokerAccess(false).
                        banner = new SharingBanner(snapshot.sharing.peer, Screen.PrimaryScreen.Bounds,
                            delegate { CancelClipboard(); EndBrokerAccess(true); },
                            delegate { EndBrokerAccess(false); });
                        banner.Show();
                    }
                    // The control flag is reapplied on every poll, so an existing banner follows
                    // later grants and revocations.
                    banner.SetControl(snapshot.sharing.control != null && snapshot.sharing.control.allowed);
                }
                RenderClipboard(snapshot);
                RenderFiles(snapshot.files);
                var ctrl = snapshot.sharing == null ? null : snapshot.sharing.control;
                // Closes the consent prompt when the session is blocked, or when there is no
                // pending offer and no open control request.
                if (sessionBlocked || (snapshot.pending == null && (ctrl == null || ctrl.allowed || string.IsNullOrEmpty(ctrl.requested))))
                    DismissBrokerConsent();
                // brokerOffer holds the last offer id handled, so an offer still pending on later
                // polls is not prompted twice.
                if (!sessionBlocked && snapshot.pending != null && snapshot.pending.id != brokerOffer)
                {
                    var offer = snapshot.pending; brokerOffer = offer.id; var peer = new TrustedPcStore(null).Find(offer.peerId);
                    // A quick offer from a known trusted PC is approved with that PC's stored
                    // session hours and display, but only while the app window is open. It is then
                    // tracked as appAutoSession so the check at the top polices it.
                    if (offer.quick && peer != null && AppWindowOpen())
                    {
                        await engine.Call<object>(new { command = "broker-approve", id = offer.id, sessionHours = peer.sessionHours, display = peer.display });
                        appAutoSession = offer.id; appAutoDisplay = peer.display;
                        return;
                    }
                    else AskBrokerConsent("Connection request", offer.peer + " (" + DeviceNumbers.For(offer.peerId) + ") requests " + (offer.quick ? "viewing and control" : "screen viewing") + " on your current Windows desktop.\r\n\r\nManage access using the Access permissions button.", "broker-approve", "broker-deny", offer.id, null);
                }
                // brokerControl holds the last requested value prompted, so each distinct control
                // request is asked about once.
                if (!sessionBlocked && ctrl != null && !ctrl.allowed && !string.IsNullOrEmpty(ctrl.requested) && ctrl.requested != brokerControl)
                {
                    brokerControl = ctrl.requested;
                    AskBrokerConsent("Control request", snapshot.sharing.peer + " requests mouse and keyboard control for this desktop session.", "broker-control", null, snapshot.sharing.id, ctrl.requested);
                }
            }
            catch { Close(); }
            finally { brokerPolling = false; }
        }
        async void HostInstallReady(object s, EventArgs e)
        {
            await StartHostFromConsole();
        }
        async void HostStateChanged(object s, EventArgs e)
        {
            await RefreshHostState();
        }
        async void HostStateTimerTick(object s, EventArgs e)
        {
            hostStateTimer.Start();
            await RefreshHostState();
        }
        async Task RefreshHostState()
        {
            // Skips when host notices are off, a check is already running, the form is closing or
            // disposed, or there is no peer.
            if (!hostNoticeRuntime || checkingHost || closing || IsDisposed || current == null || string.IsNullOrEmpty(current.peerId)) return;
            string peer = current.peerId;
            checkingHost = true;
            // The peer id is captured so the background query uses the id that was current when it
            // started.
            Func<ServiceControllerStatus?> readState = delegate { return HostStart.ReadState(peer); };
            try
            {
                // The service query does not depend on UI state, so run it off the UI thread.
                ServiceControllerStatus? serviceState = await System.Threading.Tasks.Task.Run(readState);
                // Drops the result if the form went away or the peer changed during the query, so
                // the recorded state always matches hostStatePeer.
                if (!IsDisposed && !closing && current != null && current.peerId == peer)
                {
                    hostServiceState = serviceState;
                    hostStatePeer = peer;
                    UpdateHostStartNotice();
                }
            }
            finally { checkingHost = false; }
        }
        async Task StartHostFromConsole()
        {
            bool started = false;
            try
            {
                // Starts only for a peer whose recorded state is Stopped and whose id is "public:"
                // followed by 64 lowercase hex digits.
                if (startingHost || closing || current == null ||
                    hostStatePeer != current.peerId ||
                    hostServiceState != ServiceControllerStatus.Stopped ||
                    !Regex.IsMatch(current.peerId, "^public:[a-f0-9]{64}$")) return;
                string peerToStart = current.peerId;
                startingHost = true;
                // Set only after the guard passes, so the finally block clears startingHost only
                // when this call set it.
                started = true;
                UpdateHostStartNotice();
                try
                {
                    string settings = System.IO.Path.Combine(InstalledHost.Folder, "AldeVel Settings.exe");
                    InstalledHost.NormalPath(settings);
                    // With UseShellExecute, the "runas" verb makes Windows ask for elevation
                    // before the settings command runs.
                    var startInfo = new ProcessStartInfo(settings, "--start-host " + peerToStart)
                    { UseShellExecute = true, Verb = "runas" };
                    Process process = Process.Start(startInfo);
                    try
                    {
                        if (process == null)
                            throw new IOException("Windows could not open the host start command.");
                        // The wait runs on a pool thread so the UI stays responsive until the
                        // command exits.
                        await System.Threading.Tasks.Task.Run(delegate { process.WaitForExit(); });
                        if (!IsDisposed && !closing)
                        {
                            // An exit code of 0 gives a muted success message; any other code
                            // gives an error-coloured message.
                            result.ForeColor = process.ExitCode == 0 ?
                                AppTheme.Muted : AppTheme.Error;
                            result.Text = process.ExitCode == 0 ?
                                "Windows sign-in host started. Existing access permissions are unchanged." :
                                "The host could not start. Check the Windows message and try again.";
                        }
                    }
                    finally { if (process != null) process.Dispose(); }
                }
                catch (Win32Exception ex)
                {
                    if (!IsDisposed && !closing)
                    {
                        // 1223 is the Win32 ERROR_CANCELLED code, raised when the elevation prompt
                        // is declined. It is shown as a muted note rather than an error.
                        if (ex.NativeErrorCode == 1223)
                        {
                            result.ForeColor = AppTheme.Muted;
                            result.Text = "Start host cancelled. Existing access permissions are unchanged.";
                        }
                        else ShowError("Could not start the Windows sign-in host: " + ex.Message);
                    }
                }
                catch (Exception ex)
                { if (!IsDisposed && !closing) ShowError("Could not start the Windows sign-in host: " + ex.Message); }
            }
            finally { if (started) startingHost = false; }
            // Runs after every outcome. The extra UpdateHostStartNotice call keeps the notice in
            // line with the cleared startingHost flag even when RefreshHostState returns early.
            if (!IsDisposed && !closing)
            {
                await RefreshHostState();
                UpdateHostStartNotice();
            }
        }
    }
}
