/*
 * Shows a Start host button and a status line for the Windows sign-in host service. A 5-second
 * timer, also run once when the form is shown, refreshes the service state. UpdateHostStartNotice
 * turns that state and the current connection snapshot into the button's visibility, enabled state
 * and text. Clicking the button starts the host from the console and reports any failure through
 * ShowError.
 */
using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel {
public sealed partial class RemoteForm {
private void AttachHostStartButton(TableLayoutPanel hostActions) {
startHost.Dock = DockStyle.Fill;
startHost.Margin = new Padding(0, 1, 6, 1);
AppTheme.Button(startHost, false, false);
ConsoleDesign.Button(startHost, false, null, false);
hostActions.Controls.Add(startHost, 0, 0);
}

private void InitializeHostStartNotice() {
hostNoticeRuntime = true;
startHost.Click += async (s, e) => {
startHost.Text = "Please wait…";
try {
result.ForeColor = AppTheme.Muted;
result.Text = "Starting Windows sign-in host…";
await StartHostFromConsole();
} catch (Exception ex) {
ShowError("Could not start the Windows sign-in host: " + ex.Message);
}
};
hostStateTimer.Interval = 5000;
hostStateTimer.Tick += async (s, e) => await RefreshHostState();
Shown += async (s, e) => { hostStateTimer.Start(); try { await RefreshHostState(); } catch {} };
Disposed += delegate { hostStateTimer.Dispose(); };
}

private void UpdateHostStartNotice() {
if (!hostNoticeRuntime) return;
// Service state counts only when it was read for the peer that is now connected; otherwise the
// status line falls back to the snapshot state.
bool connected = current != null && current.peerId == hostStatePeer;
bool needsStart = connected && hostServiceState == ServiceControllerStatus.Stopped;
bool pending = connected && (hostServiceState == ServiceControllerStatus.StartPending ||
hostServiceState == ServiceControllerStatus.StopPending);
startHost.Visible = needsStart || pending || startingHost;
// During a pending transition or a start already in flight, the button stays visible but disabled,
// so it cannot be pressed twice.
startHost.Enabled = needsStart && !startingHost;
startHost.Text = startingHost || pending ? "Please wait…" : "Start host";
if (needsStart || pending || startingHost) {
state.Text = startingHost || hostServiceState == ServiceControllerStatus.StartPending
? "Starting Windows sign-in host…"
: hostServiceState == ServiceControllerStatus.StopPending ? "Windows sign-in host is stopping…" : "Windows sign-in host stopped";
state.ForeColor = AppTheme.Error;
} else if (current != null) {
state.Text = current.state == "Running" ? "Connected" : current.state == "NeedsLogin" ? "Sign-in needed" : current.state == "NeedsMachineAuth" ? "Device approval needed" : current.state;
state.ForeColor = current.state == "Running" ? AppTheme.Success : AppTheme.Muted;
}
}
}
}
