/*
 * Handlers for the options menu, tray hiding, startup options and a reopen signal. A named event
 * lets another process ask this window to come back from the tray, and ReleaseTrayResources tears
 * down that wait, the tray icon and the menus.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace AldeVel {
public sealed partial class RemoteForm {
private void ToggleMinimiseAfterUpdate(System.Object s, System.EventArgs e) {
if (desktopOptions == null) return;
// Even when saving fails, the menu is refreshed afterwards so it shows the stored value.
try { desktopOptions.SetMinimiseAfterUpdate(!desktopOptions.MinimiseAfterUpdate); }
catch (Exception ex) { ShowError("Could not save update startup option: " + ex.Message); }
RefreshDesktopOptions();
}

private void HideToTrayClick(System.Object s, System.EventArgs e) { HideToTray(); }

private void AboutClick(System.Object s, System.EventArgs e) {
using (var about = new AboutWindow()) about.ShowDialog(this);
}

private void ExitClick(System.Object s, System.EventArgs e) { ExitApplication(); }

private void OptionsMenuOpening(System.Object s, System.ComponentModel.CancelEventArgs e) { RefreshDesktopOptions(); }

private void OptionsButtonClick(System.Object s, System.EventArgs e) {
// The point (0, Height) in button coordinates places the menu directly under the button.
optionsMenu.Show(optionsButton, new Point(0, optionsButton.Height));
}

private void DesktopOptionOnClick(System.Object s, System.EventArgs e) { ChangeDesktopOption(true); }

private void DesktopOptionOffClick(System.Object s, System.EventArgs e) { ChangeDesktopOption(false); }

private void RegisterReopenSignal(System.Object s, System.EventArgs e) {
// The event is named so another process can signal it, and auto-reset makes each signal wake the
// wait once.
reopenSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ReopenEventName);
// With an infinite timeout and executeOnlyOnce false, the callback runs on a pool thread after
// every signal. BeginInvoke moves ShowFromTray onto the UI thread, and the catch covers the form
// going away between the check and the call.
reopenWait = ThreadPool.RegisterWaitForSingleObject(reopenSignal, (o, timedOut) => {
try {
if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(ShowFromTray));
} catch (InvalidOperationException) { }
}, null, Timeout.Infinite, false);
}

private void ApplyStartupOptions(System.Object s, System.EventArgs e) {
try {
desktopOptions.RepairStartupLocation();
RefreshDesktopOptions();
// When the program reopened after an update, MinimiseAfterUpdate decides; otherwise StartMinimised
// decides. BeginInvoke defers the hide until this handler has finished.
if (Program.ReopenAfterUpdate ? desktopOptions.MinimiseAfterUpdate : desktopOptions.StartMinimised) BeginInvoke(new Action(HideToTray));
} catch (Exception ex) {
ShowError("Could not read startup options: " + ex.Message);
}
}

private void TrackWindowState(System.Object s, System.EventArgs e) {
// Minimising hides the window to the tray, and any other state is kept in trayRestoreState.
if (WindowState == FormWindowState.Minimized) HideToTray(); else trayRestoreState = WindowState;
}

private void ReleaseTrayResources(System.Object s, System.EventArgs e) {
// The wait is unregistered before its event handle is disposed.
if (reopenWait != null) reopenWait.Unregister(null);
if (reopenSignal != null) reopenSignal.Dispose();
if (trayIcon != null) {
trayIcon.Visible = false;
trayIcon.Dispose();
}
trayMenu.Dispose();
optionsMenu.Dispose();
}
}
}
