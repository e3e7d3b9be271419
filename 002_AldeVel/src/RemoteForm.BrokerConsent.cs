/*
 * Wires the form to a clipboard broker client: the client becomes the engine and the clipboard
 * command sink, and every clipboard permission check defers to one availability test on the latest
 * broker snapshot. Once shown, the form hides itself and starts a 250 ms broker poll plus the
 * clipboard timers. Consent requests open one dialog at a time, and its decision is sent back
 * through the engine.
 */
using System;

namespace AldeVel {
public sealed partial class RemoteForm {
internal void ConfigureClipboardBroker(ClipboardBrokerClient client) {
engine = new AldeVel.Engine(client);
clipboardCommands = client;
screenRuntime = true;
// Clipboard use is allowed only while the form is not closing, the latest snapshot grants sharing
// control and a screen grab is available; any null link in that chain yields false.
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

private void AskBrokerConsent(string title, string message, string accept,
string decline, string id, string requestId) {
DismissBrokerConsent();
BrokerConsentWindow dialog = new BrokerConsentWindow(title, message,
accept == "broker-approve" && brokerSnapshot != null &&
brokerSnapshot.pending != null && !brokerSnapshot.pending.quick);
brokerConsent = dialog;
dialog.Decided += (bool allow) => {
brokerConsent = null;
AnswerRequest(accept, decline, id, requestId, allow, dialog.AllowAllScreens);
};
dialog.Show();
}

// Allow sends the accept command; Decline sends the decline command, if the request has one.
private async void AnswerRequest(string accept, string decline, string id, string requestId, bool allow, bool allScreens) {
if (!allow && decline == null) return;
try { await engine.Call<object>(new { command = allow ? accept : decline, id = id, requestId = requestId, display = allow && allScreens ? "*" : null }); }
catch (Exception ex) { SessionLog.Write("broker answer failed", ex.Message); }
}

private static bool AppWindowOpen() {
try { using (System.Threading.EventWaitHandle.OpenExisting(ReopenEventName)) return true; }
catch { return false; }
}
}
}
