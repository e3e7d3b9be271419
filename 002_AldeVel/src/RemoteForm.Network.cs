/*
 * Small helpers that wrap the engine, covering its creation, start and status requests, progress
 * text, the closing check and reporting failed pastes.
 */
using System;
using System.Windows.Forms;

namespace AldeVel {
public sealed partial class RemoteForm {
private static Engine CreateEngine() {
return new AldeVel.Engine((string)null);
}
private System.Threading.Tasks.Task<Snapshot> StartNetwork() {
return engine.Call<Snapshot>(StartNetworkRequest());
}
private static System.Threading.Tasks.Task DelayAsync(int ms) {
return System.Threading.Tasks.Task.Delay(ms);
}
private void ShowProgress(string message) {
result.ForeColor = AppTheme.Muted;
result.Text = message;
}
private bool IsClosing() => closing || this.IsDisposed;
private System.Threading.Tasks.Task<Snapshot> RequestStatus() {
// The status request reports whether an incoming desktop is available. It also reports whether
// screen capture is possible, which requires the session not to be blocked and ScreenGrab to be
// available.
return engine.Call<Snapshot>(new Request<string,bool,bool>("status", IncomingDesktopAvailable, !sessionBlocked && ScreenGrab.Available()));
}
private static bool AcceptVirtualClipboard(VirtualClipboard d) => true;
private void ReportPasteFailure(System.Exception ex) {
ClipboardMessage("Paste failed: " + ex.Message);
SessionLog.Write("file clipboard paste failed", ex.GetType().Name);
}
}
}
