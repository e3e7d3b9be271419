/*
 * Event handlers for the remote form's menu items, buttons, peer list and closing. Repairing the
 * host and changing the network follow one pattern. Each sets activating, clears triggered and
 * shows a busy state, then awaits engine work and refreshes the snapshot. On failure it resets
 * current to an empty Snapshot and shows the error, and it always clears activating in finally.
 * Changing the network also ends any quick support session, resets the engine and applies the
 * network gate before signing in again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel {
public sealed partial class RemoteForm {
private void CopyDeviceNumberClick(System.Object sender, System.EventArgs e) {
// This runs only when the snapshot has a peer id. The device number is derived from that id, and a
// clipboard failure is shown as an error rather than escaping the click handler.
if (current != null && !string.IsNullOrEmpty(current.peerId)) {
try { Clipboard.SetText(DeviceNumbers.For(current.peerId));
result.Text = "This PC's device number was copied.";
} catch (Exception ex) { ShowError(ex.Message); }
}
}

private void PeersSelectionChanged(System.Object sender, System.EventArgs e) {
// Selection events raised while the peer list is being refilled are ignored, so the target text is
// not cleared by the refresh.
if (refreshingPeers) return;
// The first selected item's Tag holds the peer string used as the target, and no selection empties
// the target.
if (peers.SelectedItems.Count > 0) target.Text = (string)peers.SelectedItems[0].Tag; else target.Text = "";
UpdateButtons();
}

private void SupportLinkClick(System.Object sender, System.EventArgs e) {
try { Process.Start(new ProcessStartInfo("https://ko-fi.com/example-author") { UseShellExecute = true }); } catch (Exception ex) { ShowError("Could not open Ko-fi: " + ex.Message); }
}
private async void RepairHostClick(System.Object sender, System.EventArgs e) {
activating = true; triggered = false;
ApplyState("Repairing sign-in host...");
// The order matters: repair the host, tell the gate it changed, wait for the network to start,
// then load the snapshot. In subscription mode the snapshot's state text is shown instead of
// "Ready.".
try { await HelperInstaller.RepairAsync(); networkgate.Changed(); await WaitForStartNetwork(); result.Text = "Sign-in host repaired. Loading identity..."; await RefreshAsync(); result.Text = current.mode == "subscription" ? current.state : "Ready."; }
catch (Exception ex) { current = new Snapshot(); ShowError(ex.Message); }
finally { activating = false; ApplyState(); }
ApplyState();
}
private void AddReferralLinkClick(System.Object sender, System.EventArgs e) {
shortcuts.AddReferralLink(this);
}
private void TogglePoolClick(System.Object sender, System.EventArgs e) {
shortcuts.TogglePool(this);
}
private void DesktopShortcutClick(System.Object sender, System.EventArgs e) {
shortcuts.EnsureOnDesktop(this);
}
private async void ChangeNetworkClick(System.Object sender, System.EventArgs e) {
string one, two;
// Nothing changes unless Share returns true.
if (!IdentitySafety.Share(this, out one, out two)) return;
clipboardallowed = false;
try {
// Any active support session is ended through the current engine before ResetEngine replaces it.
if (QuickSupport.Active && engine != null) {
await engine.Call<object>(new QuickSession<string>("support-end", QuickSupport.Ticket.id));
QuickSupport.Active = false;
}
await networkgate.AsyncTask;
ResetEngine();
activating = true; triggered = false; ApplyState("Moving this PC to the selected network...");
} catch (Exception ex) { activating = false; ShowError(ex.Message); ApplyState(); return; }
// This is reached only if the preparation succeeded, because the catch above clears activating and
// returns.
networkgate.Apply();
try {
current = await StartUpdated();
result.Text = "Signing in with Microsoft...";
Application.DoEvents();
// DoEvents lets the status text paint, and Task.Run keeps the blocking login call off the UI
// thread. The reply's "Info" entry is shown when present.
Dictionary<string, string> login = await Task.Run(() => engine.Call<Dictionary<string, string>>(new Request<string, string>("login", "Login")));
result.Text = login.ContainsKey("Info") ? login["Info"] : "Login requested. Accepting...";
// The network is recorded in history only after login returned without throwing.
NetworkHistory.Add(network.SelectedItem as string);
await RefreshAsync();
} catch (Exception ex) {
ShowError(ex.Message);
current = new Snapshot();
} finally { activating = false; Resizable(); ApplyState(); }
ApplyState();
}
private void RemoteFormClosing(System.Object sender, FormClosingEventArgs e) {
// If the description edit cannot be finished, the close is cancelled and the form stays open.
if (!FinishDescriptionEdit(true)) {
e.Cancel = true;
return;
}
closing = true;
timer.Stop();
if (QuickSupport.Active && engine != null) {
StopLocalCapture();
// Ending support is best effort: at most a two-second wait, with exceptions swallowed so closing
// continues to the engine dispose.
try { engine.Call<object>(new Request<string, string>("support-end", QuickSupport.Ticket.id)).Wait(2000); } catch { }
}
if (engine != null) engine.Dispose();
}
}
}
