using System;

namespace AldeVel {
public sealed partial class RemoteForm {
internal void ConfigureClipboardBroker(ClipboardBrokerClient client) {
engine = new AldeVel.Engine(client);
clipboardCommands = client;
screenRuntime = true;
Func<bool> available = () => !closing && brokerSnapshot != null &&
brokerSnapshot.sharing != null && brokerSnapshot.sharing.control != null &&
brokerSnapshot.sharing.control.allowed && ScreenGrab.Available();
hostClipboardActiveOverride = available;
clipboardAllowedOverride = (w) => available();
textClipboardAllowedOverride = (t) => available();
clipboardInputOverride = (id, events) => { client.Clipboard("input/" + id, events); };
brokerTimer.Interval = 250;
brokerTimer.Tick += async (s, e) => await PollClipboardBroker();
Shown += delegate { ShowInTaskbar = false; Hide(); brokerTimer.Start(); clipboardTimer.Start(); textClipboardTimer.Start(); };
FormClosed += delegate { DismissBrokerConsent(); brokerTimer.Stop(); brokerTimer.Dispose(); };
}

private void DismissBrokerConsent() {
if (brokerConsent != null) { brokerConsent.Dismiss(); brokerConsent = null; }
}

private async void StopBrokerSharing(bool all) {
try {
using (ClipboardBrokerClient client = new ClipboardBrokerClient())
if (all) await client.Start("stop-all"); else await client.Start("stop-assist");
} catch {
// The scoped local stop below still runs if the worker pipe is gone.
}
if (QuickSupport.Active && engine != null) {
try { await QuickSupport.EndAsync(engine); } catch { }
StopLocalCapture();
} else if (engine != null && LocalSharing.Session.Active) {
try { await LocalSharing.Session.EndAsync(engine, LocalSharing.Scope.Assist); } catch { }
StopLocalCapture();
}
hostClipboardActiveOverride = null;
if (!closing) BeginInvoke(new Action(async () => await RefreshHostState()));
}

private void AskBrokerConsent(string title, string message, string accept,
string decline, string id, string requestId) {
DismissBrokerConsent();
BrokerConsentWindow dialog = new BrokerConsentWindow(title, message,
accept == "broker-approve" && brokerSnapshot != null &&
brokerSnapshot.pending != null && !brokerSnapshot.pending.quick);
brokerConsent = dialog;
dialog.Decided += (bool allow) => {
brokerConsent = null;
answerRequest(accept, decline, id, requestId, allow);
};
dialog.Show();
}

private static bool AppWindowOpen() {
try { using (System.Threading.EventWaitHandle.OpenExisting(ReopenEventName)) return true; }
catch { return false; }
}

private void StopAllSharing() { StopBrokerSharing(true); }

private void StopAssistSharing() { StopBrokerSharing(false); }
}
}
