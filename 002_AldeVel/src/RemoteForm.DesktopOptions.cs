/*
 * Wires the desktop shell behaviour of the remote form. An Options menu reads and writes a
 * DesktopOptionsStore for startup, update and session-length settings. A tray icon is what the
 * window hides into and is restored from, and a per-user named event lets a later launch wake the
 * running instance. The same part holds the deferred file-clipboard helpers, which track one
 * pending destination and the offered sources by epoch and direction, plus an in-process test that
 * drives two forms through copy, shell paste, drag-out and rejection in both directions. Menu
 * items and the tray are built in InitializeDesktopOptions, and RefreshDesktopOptions re-reads the
 * store each time the menu opens so the check marks match saved values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Net.Http;

namespace AldeVel
{
    public sealed partial class RemoteForm : Form
    {
        private void ShowAccessPermissions()
        {
            // Passes the current peer's id, or null when there is no current session, and turns
            // any exception into an on-screen error instead of letting it leave the UI handler.
            try { UnifiedApplication.Settings(current == null ? null : current.peerId); }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        /// <summary>
        /// Runs the deferred workflow twice: with the host copying and the viewer pasting, then the
        /// reverse. Each expectation goes to check as a pass flag and a label ending in the
        /// direction. Waits pump the message loop with Application.DoEvents so that timer ticks and
        /// BeginInvoke callbacks run on this thread.
        /// </summary>
        internal static void TestDeferredWorkflows(string root, string[] sources, Action<bool, string> check)
        {
            foreach (bool host in new[] { true, false })
            {
                // A fresh network and fresh clipboards per pass, so counters such as Accepted
                // start from zero in each direction.
                var network = new ClipboardTestNetwork();
                var hostFiles = new MemoryFileClipboard();
                var remoteFiles = new MemoryFileClipboard();
                using (var hostForm = new RemoteForm(false))
                using (var viewerForm = new RemoteForm(false))
                {
                    using (var timer = new System.Windows.Forms.Timer { Interval = 10 })
                    {
                        var json = new JavaScriptSerializer();
                        Func<Task> tick = null;
                        hostForm.screenRuntime = viewerForm.screenRuntime = true;
                        hostForm.fileClipboard = hostFiles; viewerForm.fileClipboard = remoteFiles;
                        hostForm.clipboardCommands = network.Host; viewerForm.clipboardCommands = network.Viewer;
                        // Every clipboard request is allowed, and text-clipboard permission
                        // follows network.Allowed so the final check can revoke it. Publishing
                        // becomes a no-op and the currency test always reports current.
                        hostForm.clipboardAllowedOverride = viewerForm.clipboardAllowedOverride = work => true;
                        hostForm.textClipboardAllowedOverride = viewerForm.textClipboardAllowedOverride = packet => network.Allowed;
                        hostForm.virtualPublishOverride = v => { };
                        viewerForm.virtualPublishOverride = v => { };
                        hostForm.virtualCurrentOverride = viewerForm.virtualCurrentOverride = d => true;
                        // Notices go straight to the other form as a JSON-serialised notice
                        // packet, with epoch and host flag passed through unchanged.
                        hostForm.fileNoticeSendOverride = (n, e, h) => { viewerForm.ReceiveFileNotice(new TextClipboardPacket { notice = true, text = json.Serialize(n), epoch = e, host = h }); return Task.CompletedTask; };
                        viewerForm.fileNoticeSendOverride = (n, e, h) => { hostForm.ReceiveFileNotice(new TextClipboardPacket { notice = true, text = json.Serialize(n), epoch = e, host = h }); return Task.CompletedTask; };
                        // Only the host form advances clipboard state. Both forms then render the
                        // shared network snapshot from their own side, and any open progress
                        // windows are ticked as well.
                        tick = async () =>
                        {
                            await hostForm.TickClipboard();
                            foreach (var f in new[] { hostForm, viewerForm }) { f.RenderClipboard(network.Snapshot(f == hostForm)); f.RenderFiles(network.Files(f == hostForm ? network.Host : network.Viewer)); }
                            foreach (Form form in Application.OpenForms) if (form is ClipboardProgressForm p) await p.Tick();
                        };
                        timer.Tick += async (s, e) =>
                        {
                            try { await tick(); }
                            catch (Exception ex)
                            {
                                // These failure types go to the host's clipboard failure handler.
                                // Any other exception is rethrown from the async handler.
                                if (ex is ObjectDisposedException || ex is IOException ||
                                    ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException)
                                    await hostForm.HandleClipboardFailure(ex, false);
                                else throw;
                            }
                        };
                        timer.Start();
                        // In the host pass the host copies and the viewer pastes. The copying
                        // side's file clipboard is the one filled with sources.
                        var copying = host ? hostForm : viewerForm;
                        var pasting = host ? viewerForm : hostForm;
                        var files = host ? hostFiles : remoteFiles;
                        files.Copy(sources);
                        var copyTask = copying.SendFilesFromClipboard(sources, "epoch", host, null);
                        // Pumps messages until the task completes so that continuations posted to
                        // this thread can run. GetResult afterwards rethrows any failure.
                        while (!copyTask.IsCompleted) { Application.DoEvents(); Thread.Sleep(2); }
                        copyTask.GetAwaiter().GetResult();
                        // Copying must only publish a notice: no outgoing transfer, nothing
                        // accepted, and no clipboard work left on the copying form.
                        check(network.Outgoing == null && network.Accepted == 0 && copying.clipboardWork == null,
                            "Copy publishes metadata without creating an archive or transfer: " + host);
                        // Inspecting the pasting side's virtual data, as a shell menu would, must
                        // not start a transfer either.
                        VirtualClipboardTests.Inspect(pasting.deferredDestination.Data);
                        check(network.Outgoing == null, "Shell menu preparation still does not transfer files: " + host);
                        var target = Path.Combine(root, host ? "remote-to-local" : "local-to-remote");
                        // The shell paste into a per-direction folder triggers the real transfer.
                        // The check expects the first source to arrive as a folder named Folder
                        // and compares Nested/data.bin byte for byte.
                        VirtualClipboardTests.ShellPaste(pasting.deferredDestination.Data, target, false);
                        check(network.Accepted == 1 &&
                            File.ReadAllBytes(Path.Combine(target, "Folder", "Nested", "data.bin")).SequenceEqual(File.ReadAllBytes(Path.Combine(sources[0], "Nested", "data.bin"))),
                            "Separate-process Paste completes real pack/transfer/unpack workflow in the requested direction: " + host);
                        check(pasting.deferredDestination.Data != null && network.ViewerRequest.stage == !host,
                            "Paste preserves its virtual clipboard and never injects a second paste: " + host);
                        // Drag-out is tested only in the host pass. It waits a bounded time for
                        // host clipboard work to finish and asks the viewer for a direct drag. It
                        // then waits for the host's capture target, feeds it a synthetic FileDrop
                        // of the sources, and waits for the pull to produce a result.
                        if (host)
                        {
                            for (int i = 0; i < 2000 && hostForm.ClipboardBusy; i++) { Application.DoEvents(); Thread.Sleep(5); }
                            var pull = viewerForm.RequestDirectFileDrag("epoch", null, () => true);
                            for (int i = 0; i < 400 && hostForm.remoteFileDragTarget == null; i++) { Application.DoEvents(); Thread.Sleep(5); }
                            var capture = hostForm.remoteFileDragTarget;
                            if (capture != null) capture.Inspect(new DragEventArgs(new DataObject(DataFormats.FileDrop, sources), 1, 0, 0, DragDropEffects.Copy, DragDropEffects.None));
                            for (int i = 0; i < 5000 && !pull.IsCompleted; i++) { Application.DoEvents(); Thread.Sleep(2); }
                            check(capture != null && pull.IsCompleted && pull.Result != null, "A file dragged out of the viewer reaches the host's capture target and is offered back");
                        }
                        // Clearing the copying side's file clipboard changes the selection.
                        // Pulling the same offer again must then throw IOException and leave
                        // Accepted at 1.
                        files.Copy(null);
                        bool changedRejected = false;
                        try
                        {
                            var changeTask = copying.ReceiveFileNotice(new TextClipboardPacket { notice = true, text = json.Serialize(new FileNotice { action = "pull", offer = pasting.deferredDestination.Notice.offer }), epoch = "epoch", host = host });
                            while (!changeTask.IsCompleted) { Application.DoEvents(); Thread.Sleep(2); }
                            changeTask.GetAwaiter().GetResult();
                        }
                        catch (IOException) { changedRejected = true; }
                        check(changedRejected && network.Accepted == 1, "Changed source selection is rejected without another file transfer: " + host);
                        // Turning network.Allowed off makes the scope disallowed, so
                        // DeferredAllowed must reject the destination that is still held.
                        network.Allowed = false; check(!pasting.DeferredAllowed(pasting.deferredDestination), "Ended control invalidates the deferred file clipboard: " + host);
                        // The timer stops and screenRuntime is reset before the using blocks
                        // dispose both forms.
                        timer.Stop(); hostForm.screenRuntime = viewerForm.screenRuntime = false;
                    }
                }
            }
        }

        /// <summary>
        /// Builds an offer notice for the paths and stores a DeferredSource with a copy of the path
        /// array for this direction, replacing any earlier one. Only then is the notice sent, so
        /// the source exists before the peer can pull it.
        /// </summary>
        private async Task OfferFiles(string[] paths, string epoch, bool host, string offerID = null)
        {
            var notice = await ClipboardTransfer.Offer(paths, offerID);
            var source = new DeferredSource(notice, paths.ToArray(), epoch, host);
            if (host) hostFileSource = source; else viewerFileSource = source;
            await SendFileNotice(notice, epoch, host);
        }

        /// <summary>
        /// A destination stays usable only while the form is not closing and it is still the
        /// current deferredDestination (compared by reference, so a replaced one fails). Its scope
        /// must still be allowed for the text clipboard and its virtual data must still be current;
        /// the override replaces that last test.
        /// </summary>
        private bool DeferredAllowed(DeferredDestination destination) => !closing && deferredDestination == destination && TextClipboardAllowed(destination.Scope) && (virtualCurrentOverride != null ? virtualCurrentOverride(destination.Data) : destination.Data.IsCurrent);

        /// <summary>
        /// Acts only while the pending destination is downloading. It reads the incoming request
        /// for a host-scope destination and the outgoing one otherwise. Only a request with the
        /// same offer id and epoch in state Failed faults Ready, using its error text or a generic
        /// copy-again message.
        /// </summary>
        private void ObserveDeferredFailure(ClipboardState state)
        {
            var destination = deferredDestination;
            if (destination == null || !destination.Downloading || state == null) return;
            var request = destination.Scope.host ? state.incoming : state.outgoing;
            if (request != null && request.id == destination.Notice.offer && request.epoch == destination.Scope.epoch && request.state == "Failed")
                destination.Ready.TrySetException(new IOException(string.IsNullOrEmpty(request.error) ? "File paste failed. Copy again." : request.error));
        }

        /// <summary>
        /// Matches work to the pending download by offer id, epoch and direction. The kind must be
        /// paste on the host side and copy on the viewer side, so host work of kind copy with a
        /// matching id returns false.
        /// </summary>
        private bool IsDeferredReceive(ClipboardWork work)
        {
            var destination = deferredDestination;
            return destination != null && destination.Downloading && destination.Notice.offer == work.Request.id && destination.Scope.epoch == work.Request.epoch && destination.Scope.host == work.Host && ((work.Host && work.Request.kind == "paste") || (!work.Host && work.Request.kind == "copy"));
        }

        /// <summary>
        /// Stops any file drag and drops the destination and both sources before handling the old
        /// destination. A running download's waiters then get an IOException. The virtual data is
        /// cleared only when no override is set, and failures there are ignored.
        /// </summary>
        private void ClearDeferredClipboard()
        {
            StopRemoteFileDrag();
            var destination = deferredDestination; deferredDestination = null; hostFileSource = viewerFileSource = null;
            if (destination != null)
            {
                if (destination.Downloading) destination.Ready.TrySetException(new IOException("File clipboard session ended."));
                try { if (virtualCurrentOverride == null) destination.Data.ClearIfCurrent(); } catch { }
            }
        }

        // Keys the per-user names of the app; Mono has no Windows user SID, its user name stands in.
        internal static string UserKey => monoRuntime ? Environment.UserName : WindowsIdentity.GetCurrent().User.Value;
        /// <summary>
        /// The Local\ prefix puts the event in the current session's namespace, and the user key
        /// keeps users apart.
        /// </summary>
        internal static string ReopenEventName => @"Local\AldeVel-Open-" + UserKey;

        /// <summary>
        /// Returns true after setting the event of an instance that created it, and false when no
        /// such event exists. Other errors, such as denied access, propagate to the caller.
        /// </summary>
        internal static bool ReopenExisting()
        {
            try
            {
                using (var signal = EventWaitHandle.OpenExisting(ReopenEventName))
                {
                    signal.Set();
                    return true;
                }
            }
            catch (WaitHandleCannotBeOpenedException) { return false; }
        }

        /// <summary>
        /// Only a user close with close-to-tray on and no exit request is turned into hiding.
        /// Closes from ExitApplication, system shutdown or other reasons proceed normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (closeToTrayEnabled && !exitRequested && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
            }
            else base.OnFormClosing(e);
        }

        /// <summary>
        /// Sets exitRequested so OnFormClosing lets the close through. If the form did not enter
        /// its closing state, for example because a handler cancelled, the flag is reset so a later
        /// user close goes to the tray again.
        /// </summary>
        internal void ExitApplication()
        {
            exitRequested = true;
            Close();
            if (!closing) exitRequested = false;
        }

        /// <summary>
        /// In runtime mode this turns on close-to-tray and creates a store from the executable
        /// path, unless a store is supplied. Without a store, every store-backed menu item is
        /// disabled. The tray icon and reopen listener are created only in runtime mode outside
        /// QuickSupport.
        /// </summary>
        private void InitializeDesktopOptions(Panel header, bool runtime, DesktopOptionsStore supplied)
        {
            closeToTrayEnabled = runtime;
            desktopOptions = supplied ?? (runtime ? new DesktopOptionsStore(Application.ExecutablePath) : null);
            Setup(optionsButton, "Options", false);
            optionsButton.Size = new Size(100, 32);
            optionsButton.Dock = DockStyle.None;
            // The Options button goes into the container of the update button, which is widened to
            // 340 to fit it. It is anchored top-right.
            var actions = checkUpdates.Parent;
            actions.Width = 340;
            optionsButton.Location = new Point(38, 30);
            optionsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            actions.Controls.Add(optionsButton);
            AppTheme.Menu(optionsMenu);
            optionsMenu.Font = AppTheme.Body;
            optionsMenu.ShowImageMargin = false;
            optionsMenu.ShowCheckMargin = true;
            optionsMenu.Items.Add(windowsStartup);
            optionsMenu.Items.Add(minimisedStartup);
            optionsMenu.Items.Add(minimisedUpdate);
            minimisedUpdate.Enabled = desktopOptions != null;
            minimisedUpdate.Click += (s, e) =>
            {
                if (desktopOptions == null) return;
                try { desktopOptions.SetMinimiseAfterUpdate(!desktopOptions.MinimiseAfterUpdate); }
                catch (Exception ex) { ShowError("Could not save update startup option: " + ex.Message); }
                RefreshDesktopOptions();
            };
            optionsMenu.Items.Add(new ToolStripSeparator());
            optionsMenu.Items.Add(sessionLength);
            // Session choices in hours, where 0 is the permanent option. Each item's Tag holds its
            // value so RefreshDesktopOptions can check the item equal to SessionHours.
            foreach (int choice in new[] { 1, 4, 8, 0 })
            {
                var item = new ToolStripMenuItem(choice == 1 ? "1 hour" : choice == 0 ? "Permanent (no time limit)" : choice + " hours") { Tag = choice };
                // Each handler captures its own choice, because a foreach variable is scoped per
                // iteration.
                item.Click += async (s, e) => await ChangeSessionHours(choice);
                sessionLength.DropDownItems.Add(item);
            }
            sessionLength.DropDownItems.Add(new ToolStripSeparator());
            sessionLength.DropDownItems.Add(new ToolStripMenuItem("New connections to this PC") { Enabled = false });
            AppTheme.Menu(sessionLength.DropDown);
            sessionLength.Enabled = desktopOptions != null;
            optionsMenu.Items.Add(new ToolStripSeparator());
            optionsMenu.Items.Add(new ToolStripMenuItem("Startup applies after you sign in to Windows") { Enabled = false });
            optionsMenu.Items.Add(new ToolStripSeparator());
            var minimise = optionsMenu.Items.Add("Minimise to tray", null, (s, e) => HideToTray());
            // Hiding to the tray is offered in runtime mode or whenever a store was supplied, even
            // without close-to-tray.
            minimise.Enabled = runtime || supplied != null;
            optionsMenu.Items.Add("About", null, (s, e) =>
            {
                using (var dialog = new AboutWindow()) dialog.ShowDialog(this);
            });
            optionsMenu.Items.Add("Exit AldeVel", null, (s, e) => ExitApplication());
            optionsMenu.Opening += (s, e) => RefreshDesktopOptions();
            optionsButton.Click += (s, e) => optionsMenu.Show(optionsButton, new Point(0, optionsButton.Height));
            windowsStartup.Click += (s, e) => ChangeDesktopOption(true);
            minimisedStartup.Click += (s, e) => ChangeDesktopOption(false);
            windowsStartup.Enabled = minimisedStartup.Enabled = desktopOptions != null;
            if (runtime && !QuickSupport.Active)
            {
                CreateTrayIcon();
                Shown += (s, e) =>
                {
                    // Created on first show as an auto-reset event. The thread-pool wait is not
                    // one-shot, so it fires on every Set from another launch. The callback
                    // marshals ShowFromTray to the UI thread and ignores the race with disposal.
                    reopenSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ReopenEventName);
                    reopenWait = ThreadPool.RegisterWaitForSingleObject(reopenSignal, (_, __) =>
                    {
                        try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(ShowFromTray)); }
                        catch (InvalidOperationException) { }
                    }, null, Timeout.Infinite, false);
                };
            }
            if (desktopOptions != null)
            {
                Shown += (s, e) =>
                {
                    try
                    {
                        desktopOptions.RepairStartupLocation();
                        RefreshDesktopOptions();
                        // Hides when start-minimised is set, or when Program.ReopenAfterUpdate is
                        // true and minimise-after-update is set. BeginInvoke defers the hide until
                        // Shown has returned.
                        if (desktopOptions.StartMinimised || Program.ReopenAfterUpdate && desktopOptions.MinimiseAfterUpdate) BeginInvoke(new Action(HideToTray));
                    }
                    catch (Exception ex) { ShowError("Could not read startup options: " + ex.Message); }
                };
                // Minimising sends the window to the tray. Any other size change records the state
                // to restore.
                Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) HideToTray(); else trayRestoreState = WindowState; };
            }
            Disposed += (s, e) =>
            {
                // The wait is unregistered before the event it waits on is disposed.
                if (reopenWait != null) reopenWait.Unregister(null);
                if (reopenSignal != null) reopenSignal.Dispose();
                if (trayIcon != null) { trayIcon.Visible = false; trayIcon.Dispose(); }
                trayMenu.Dispose(); optionsMenu.Dispose();
            };
        }

        private void RefreshDesktopOptions()
        {
            if (desktopOptions == null) return;
            try
            {
                windowsStartup.Checked = desktopOptions.StartWithWindows;
                minimisedStartup.Checked = desktopOptions.StartMinimised;
                minimisedUpdate.Checked = desktopOptions.MinimiseAfterUpdate;
                // Checks only the item whose integer Tag equals SessionHours. Separators and the
                // disabled caption item have no integer Tag and are skipped.
                foreach (ToolStripItem item in sessionLength.DropDownItems)
                    if (item is ToolStripMenuItem choice && choice.Tag is int hours) choice.Checked = hours == desktopOptions.SessionHours;
            }
            catch (Exception ex) { ShowError("Could not read startup options: " + ex.Message); }
        }

        /// <summary>
        /// True toggles start-with-Windows and false toggles start-minimised. Each flips the stored
        /// value and shows a confirmation in result. The menu is refreshed even after a failed
        /// save, so the check marks show what the store really holds.
        /// </summary>
        private void ChangeDesktopOption(bool windows)
        {
            if (desktopOptions == null) return;
            try
            {
                if (windows)
                {
                    bool enabled = !desktopOptions.StartWithWindows;
                    desktopOptions.SetStartWithWindows(enabled);
                    result.Text = enabled
                        ? "AldeVel will open after you sign in to Windows. If you move it, open it once from the new folder to update startup."
                        : "AldeVel will no longer start with Windows.";
                }
                else
                {
                    bool enabled = !desktopOptions.StartMinimised;
                    desktopOptions.SetStartMinimised(enabled);
                    result.Text = enabled ? "Next time AldeVel opens, it will start in the notification area." : "Next time AldeVel opens, its window will be visible.";
                }
                result.ForeColor = AppTheme.Ink;
            }
            catch (Exception ex) { ShowError("Could not save startup option: " + ex.Message); }
            RefreshDesktopOptions();
        }

        private void CreateTrayIcon()
        {
            // The guard on trayIcon keeps the tray menu items from being added twice when
            // HideToTray calls this again.
            if (trayIcon != null) return;
            AppTheme.Menu(trayMenu);
            trayMenu.Font = AppTheme.Body;
            trayMenu.Items.Add("Open AldeVel", null, (s, e) => ShowFromTray());
            trayMenu.Items.Add("Incoming chats", null, (s, e) => { ShowFromTray(); ShowChatInbox(); });
            trayMenu.Items.Add("Options...", null, (s, e) =>
            {
                ShowFromTray();
                optionsMenu.Show(optionsButton, new Point(0, optionsButton.Height));
            });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Exit AldeVel", null, (s, e) => ExitApplication());
            // The tooltip reads starting until RenderTray replaces it.
            trayIcon = new NotifyIcon
            {
                Icon = AppTheme.Icon,
                Text = "AldeVel - starting",
                ContextMenuStrip = trayMenu,
                Visible = true
            };
            trayIcon.DoubleClick += (s, e) => ShowFromTray();
        }

        internal void HideToTray()
        {
            // Each form has at most one tray icon, created here on first hide.
            if (closing || IsDisposed) return;
            try
            {
                CreateTrayIcon();
                // A minimised state is never stored, so restoring cannot bring the window back
                // minimised.
                if (WindowState != FormWindowState.Minimized) trayRestoreState = WindowState;
                ShowInTaskbar = false;
                Hide();
            }
            catch (Exception ex)
            {
                // On failure the window is shown again so it is not left hidden, then the error is
                // reported.
                ShowFromTray();
                ShowError("Could not minimise to the tray: " + ex.Message);
            }
        }

        internal void ShowFromTray()
        {
            if (closing || IsDisposed) return;
            ShowInTaskbar = true;
            Show();
            // Only a recorded Maximized state is restored as such; any other state, including the
            // default, becomes Normal.
            WindowState = trayRestoreState == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        private void RenderTray(Snapshot snapshot)
        {
            if (trayIcon == null) return;
            // Screen sharing wins over connection state: Running with sharing set shows sharing
            // screen. States other than Running or Offline show as connecting.
            string status = snapshot.sharing != null ? "sharing screen" : snapshot.state == "Running" ? "online" : snapshot.state == "Offline" ? "offline" : "connecting";
            trayIcon.Text = "AldeVel - " + status;
            RefreshChatNotification();
        }
    }
}
