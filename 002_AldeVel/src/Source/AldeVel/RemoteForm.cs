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
        private async Task RegisterSessionDisplays(bool all, Rectangle bounds)
        {
            ClearDisplayRegistration();
            registeringDisplays = true;
            supportDisplay = currentDisplayName = null;
            servingDisplay = false;
            await ClearServerDisplay(null);
            var request = new DisplaySelectionRequest(all ? "all" : "one", bounds, DisplaySelection.PrimaryName);
            var outcome = new DisplaySelectionOutcome { error = "Display information is unavailable." };
            try { outcome = await BridgeFetch<DisplaySelectionOutcome>("/display/register", 20000, true, request); }
            catch (Exception ex) { outcome.error = DisplaySelection.Readable(ex); }
            registeringDisplays = false;
            if (closing) return;
            if (outcome == null || !outcome.ok)
            {
                selectedDisplays = Array.Empty<string>();
                extendedDisplays = false;
                hostDisplayNames = Array.Empty<string>();
                hasDisplayChoice = true;
                result.Text = outcome == null || string.IsNullOrWhiteSpace(outcome.error) ? "Display information is unavailable." : outcome.error;
                result.ForeColor = Color.Firebrick;
                return;
            }
            selectedDisplays = outcome.selected ?? Array.Empty<string>();
            extendedDisplays = string.Equals(outcome.mode, "extended", StringComparison.OrdinalIgnoreCase);
            hostDisplayNames = outcome.displays == null ? Array.Empty<string>() : outcome.displays.Select(v => v.device).ToArray();
            hasDisplayChoice = true;
            supportDisplay = currentDisplayName = selectedDisplays.Length == 1 ? selectedDisplays[0] : null;
            if (closing) return;
            foreach (var display in outcome.displays ?? Array.Empty<RemoteDisplay>())
            {
                if (!display.offscreen) continue;
                bool restored = false;
                try { restored = await BridgeFetch<bool>("/display/restore", 10000, true, new DisplaySelectionRequest("one", display.bounds, display.device)); }
                catch { }
                if (!restored) { await DisplaySelection.Recover(isInput: currentInput != null); await ApplyDisplays(); return; }
                restoredDisplayBounds[display.device] = display.bounds;
            }
            if (!DisplaySelection.Visible(selectedDisplays, outcome.displays) || !await ApplyDisplays())
            {
                result.Text = "The selected displays are no longer available. Connect the display or choose again.";
                result.ForeColor = Color.Firebrick;
            } else { result.Text = outcome.message; result.ForeColor = AppTheme.Slate; }
        }

        private void ShowAccessPermissions()
        {
            try { UnifiedApplication.Settings(current == null ? null : current.peerId); }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        internal static void TestDeferredWorkflows(string root, string[] sources, Action<bool, string> check)
        {
            foreach (bool host in new[] { true, false })
            {
                var network = new ClipboardTestNetwork();
                var hostFiles = new MemoryFileClipboard();
                var remoteFiles = new MemoryFileClipboard();
                using (var host_ = new RemoteForm(false))
                using (var viewer = new RemoteForm(false))
                {
                    using (var timer = new System.Windows.Forms.Timer { Interval = 10 })
                    {
                        var json = new JavaScriptSerializer();
                        Action tick = null;
                        host_.screenRuntime = viewer.screenRuntime = true;
                        host_.fileClipboard = hostFiles; viewer.fileClipboard = remoteFiles;
                        host_.clipboardCommands = network.Host; viewer.clipboardCommands = network.Viewer;
                        host_.clipboardAllowedOverride = viewer.clipboardAllowedOverride = work => true;
                        host_.textClipboardAllowedOverride = viewer.textClipboardAllowedOverride = packet => true;
                        host_.virtualPublishOverride = v => { };
                        viewer.virtualPublishOverride = v => { };
                        host_.virtualCurrentOverride = viewer.virtualCurrentOverride = d => true;
                        host_.fileNoticeSendOverride = (n, e, h) => { viewer.ReceiveFileNotice(new TextClipboardPacket { notice = true, text = json.Serialize(n), epoch = e, host = h }); return Task.CompletedTask; };
                        viewer.fileNoticeSendOverride = (n, e, h) => { host_.ReceiveFileNotice(new TextClipboardPacket { notice = true, text = json.Serialize(n), epoch = e, host = h }); return Task.CompletedTask; };
                        tick = async () =>
                        {
                            await host_.TickClipboard();
                            foreach (Form form in Application.OpenForms) if (form is ClipboardProgressForm p) await p.Tick();
                        };
                        timer.Tick += async (deferred, deferredEvent) =>
                        {
                            try { tick(); }
                            catch (Exception ex)
                            {
                                if (ex is ObjectDisposedException || ex is IOException ||
                                    ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException)
                                    await host_.HandleClipboardFailure(ex, false);
                                else throw;
                            }
                        };
                        timer.Start();
                        var copying = host ? host_ : viewer;
                        var pasting = host ? viewer : host_;
                        var files = host ? hostFiles : remoteFiles;
                        files.Copy(sources);
                        var copyTask = copying.OfferFiles(sources, "epoch", host);
                        while (!copyTask.IsCompleted) { Application.DoEvents(); Thread.Sleep(2); }
                        copyTask.GetAwaiter().GetResult();
                        check(network.Outgoing == null && network.Accepted == 0 && copying.clipboardWork == null,
                            "Copy publishes metadata without creating an archive or transfer: " + host);
                        VirtualClipboardTests.Inspect(pasting.deferredDestination.Data);
                        check(network.Outgoing == null, "Shell menu preparation still does not transfer files: " + host);
                        var target = Path.Combine(root, host ? "remote-to-local" : "local-to-remote");
                        VirtualClipboardTests.ShellPaste(pasting.deferredDestination.Data, target, false);
                        check(network.Accepted == 1 &&
                            File.ReadAllBytes(Path.Combine(target, "Folder", "Nested", "data.bin")).SequenceEqual(File.ReadAllBytes(Path.Combine(sources[0], "Nested", "data.bin"))),
                            "Separate-process Paste completes real pack/transfer/unpack workflow in the requested direction: " + host);
                        check(pasting.deferredDestination.Data != null && network.ViewerRequest.stage == !host,
                            "Paste preserves its virtual clipboard and never injects a second paste: " + host);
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
                        network.Allowed = false; check(!pasting.DeferredAllowed(pasting.deferredDestination), "Ended control invalidates the deferred file clipboard: " + host);
                        timer.Stop(); host_.screenRuntime = viewer.screenRuntime = false;
                    }
                }
            }
        }

        private async Task SwitchSharedDisplay(DisplayChange change)
        {
            if (current?.sharing == null) return;
            await await Task.WhenAny(transitionTask ?? Task.CompletedTask, Task.Delay(800));
            selectedDisplays = change.selected ?? Array.Empty<string>();
            extendedDisplays = string.Equals(change.mode, "extended", StringComparison.OrdinalIgnoreCase);
            if (change.destroyed != null && change.destroyed == supportDisplay) await MoveSupportDisplay();
            await ApplyDisplays();
        }

        private async Task SendFileNotice(FileNotice notice, string epoch, bool host)
        {
            bool sent;
            if (fileNoticeSendOverride != null) { await fileNoticeSendOverride(notice, epoch, host); sent = true; }
            else try
            {
                var json = new JavaScriptSerializer().Serialize(notice);
                if (host) sent = await BridgeFetch<bool>("/control/clipboard-text", 4000, false, new TextClipboardPacket { notice = true, text = json, epoch = epoch }); else
                {
                    var p = await SendClipboard(null, csrf, new TextClipboardPacket { notice = true, text = json, epoch = epoch, host = false });
                    sent = p != null && p.ok != false; if (p != null && p.viewerState != null) CaptureClipboard(p.viewerState);
                }
                if (notice.action != "pull" && notice.action != "status" && notice.action != "release" && notice.action != "cancel")
                {
                    ClipboardTransfer.Raise("received", notice.offer ?? string.Empty, epoch, host);
                    Raise();
                }
            }
            catch { sent = false; }
            if (!sent && notice.action == "pull") throw new IOException("Could not request clipboard files. Check your connection and try again.");
        }

        private async Task OfferFiles(string[] paths, string epoch, bool host, string offerID = null)
        {
            var notice = await ClipboardTransfer.Offer(paths, offerID);
            var source = new DeferredSource(notice, paths.ToArray(), epoch, host);
            if (host) hostFileSource = source; else viewerFileSource = source;
            await SendFileNotice(notice, epoch, host);
        }

        private async Task ReceiveFileNotice(TextClipboardPacket packet)
        {
            if (closing || current?.sharing == null || screenRuntime == false) return;
            var notice = new JavaScriptSerializer().Deserialize<FileNotice>(packet.text);
            if (notice == null) return;
            if (notice.action == "cancel")
            {
                var cancelled = packet.host ? hostFileSource : viewerFileSource;
                if (cancelled != null && cancelled.Notice.offer == notice.offer && cancelled.Epoch == packet.epoch && cancelled.Host == packet.host) cancelled.Dispose();
                var destination = deferredDestination;
                if (destination != null && destination.Notice.offer == notice.offer && destination.Scope.epoch == packet.epoch && destination.Scope.host == packet.host)
                { ClearDeferredClipboard(); try { NativeClipboard.Clear(); } catch { } SetClipboardStatus("Clipboard", "File clipboard was ended by the other person.", "error", false); }
                return;
            }
            if (notice.files != null && notice.files.Length > 0)
            {
                var old = packet.host ? hostFileSource : viewerFileSource;
                if (old != null && old.Notice.offer != notice.offer && old.Epoch == packet.epoch && old.Host == packet.host)
                {
                    old.Dispose();
                    var oldDestination = deferredDestination;
                    if (oldDestination != null && oldDestination.Scope.epoch == packet.epoch && oldDestination.Scope.host == packet.host)
                    { ClearDeferredClipboard(); try { NativeClipboard.Clear(); } catch { } }
                }
                var work = new ClipboardWork { Host = false, Applied = 1, Request = new ClipboardRequest { id = notice.offer, kind = "paste", stage = false, state = "Pending", version = 1, epoch = packet.epoch } };
                clipboardWork = work;
                try { await OpenDeferredClipboard(notice, packet.epoch, packet.host, work); }
                finally { if (clipboardWork == work) clipboardWork = null; }
                return;
            }
            if (notice.action != "pull") return;
            var source = packet.host ? hostFileSource : viewerFileSource;
            if (source == null || source.Notice.offer != notice.offer || source.Epoch != packet.epoch || source.Host != packet.host) { ClipboardTransfer.Raise("error", notice.offer ?? string.Empty, packet.epoch, !packet.host); Raise(); return; }
            var send = ClipboardTransfer.Prepare(source.Paths, source.Notice);
            var work_ = new ClipboardWork { Host = packet.host, Applied = 1, Request = new ClipboardRequest { id = notice.offer, kind = packet.host ? "paste" : "copy", stage = true, state = "Pending", version = 1, direction = packet.host ? "remoteToLocal" : "localToRemote", archive = true, epoch = packet.epoch }, Send = send.Stream, SendHash = send.Hash, SendLength = send.Length };
            SetClipboardStatus("Files clipboard", packet.host ? "Sending files to this PC" : "Sending files", "active", true);
            clipboardWork = work_;
            try
            {
                if (packet.host) await HostSend(work_, send.Stream, send.Hash, null);
                else await NativeClipboard.Write(new PendingClipboardFile(send.Stream, send.Hash),
                    files => { SendViewerFiles(null, csrf, work_, false); },
                    new ClipboardFormatLease(false, packet.epoch));
            }
            catch (Exception ex) { ClipboardTransfer.Raise("error", notice.offer, packet.epoch, false); await HandleClipboardFailure(ex, false); }
            finally { if (clipboardWork == work_) clipboardWork = null; source.Dispose(); send.Dispose(); }
        }

        private bool DeferredAllowed(DeferredDestination d) => !closing && deferredDestination == d && TextClipboardAllowed(d.Scope) && (virtualCurrentOverride != null ? virtualCurrentOverride(d.Data) : d.Data.IsCurrent);

        private async Task<string[]> FetchDeferredFiles(DeferredDestination d)
        {
            var tasks = new List<Task>();
            var status = new ClipboardProgressForm(d.ClipboardText, d.Scope.host, "Files clipboard", d.Scope.host ? "Receiving files" : "Downloading files to this PC", false);
            if (Application.OpenForms.Count == 0) status.Show();
            try
            {
                foreach (var file in d.Notice.files)
                {
                    var temp = Path.Combine(ClipboardTransfer.Root, ".download-" + d.Notice.offer + "-" + file.file.id + ".tmp");
                    tasks.Add(Transfer.Receive(serverUrl, current.peerId ?? "default", DeviceIdentity.Id, file.file, temp, () => closing || !DeferredAllowed(d) || !(ClipboardTransfer.IsSafeId(d.Notice.offer) && ClipboardTransfer.IsSafeId(d.Scope.epoch)) ? "deferred" : null,
                        p => { if (p.error == null && d.Ready.TrySetResult(p.paths)) Raise(); }, d.Scope.host ? d.LocalDownload : d.RemoteDownload));
                }
                var all = Task.WhenAll(tasks);
                while (!all.IsCompleted)
                {
                    if (!DeferredAllowed(d)) throw new IOException("File clipboard session ended.");
                    await Task.WhenAny(all, Task.Delay(250));
                    await status.Tick();
                }
                return await d.Ready.Task;
            }
            finally { await Task.WhenAll(tasks.Select(t => t.ContinueWith(_ => { }))); if (!status.IsDisposed) status.Dispose(); }
        }

        private void ObserveDeferredFailure(ClipboardState state)
        {
            var d = deferredDestination;
            if (d == null || !d.Downloading || state == null) return;
            var r = d.Scope.host ? state.incoming : state.outgoing;
            if (r != null && r.id == d.Notice.offer && r.epoch == d.Scope.epoch && r.state == "Failed")
                d.Ready.TrySetException(new IOException(string.IsNullOrEmpty(r.error) ? "File paste failed. Copy again." : r.error));
        }

        private bool IsDeferredReceive(ClipboardWork work)
        {
            var d = deferredDestination;
            return d != null && d.Downloading && d.Notice.offer == work.Request.id && d.Scope.epoch == work.Request.epoch && d.Scope.host == work.Host && ((work.Host && work.Request.kind == "paste") || (!work.Host && work.Request.kind == "copy"));
        }

        private void ClearDeferredClipboard()
        {
            StopRemoteFileDrag();
            var d = deferredDestination; deferredDestination = null; hostFileSource = viewerFileSource = null;
            if (d != null)
            {
                if (d.Downloading) d.Ready.TrySetException(new IOException("File clipboard session ended."));
                try { if (virtualCurrentOverride == null) d.Data.ClearIfCurrent(); } catch { }
            }
        }

        internal static string ReopenEventName => @"Local\AldeVel-Open-" + WindowsIdentity.GetCurrent().User.Value;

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

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (closeToTrayEnabled && !exitRequested && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
            }
            else base.OnFormClosing(e);
        }

        internal void ExitApplication()
        {
            exitRequested = true;
            Close();
            if (!closing) exitRequested = false;
        }

        private void InitializeDesktopOptions(Panel header, bool runtime, DesktopOptionsStore supplied)
        {
            closeToTrayEnabled = runtime;
            desktopOptions = supplied ?? (runtime ? new DesktopOptionsStore(Application.ExecutablePath) : null);
            Setup(optionsButton, "Options", false);
            optionsButton.Size = new Size(100, 32);
            optionsButton.Dock = DockStyle.None;
            var footer = checkUpdates.Parent;
            footer.Width = 340;
            optionsButton.Location = new Point(38, 30);
            optionsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            footer.Controls.Add(optionsButton);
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
            foreach (int choice in new[] { 1, 4, 8, 0 })
            {
                var item = new ToolStripMenuItem(choice == 1 ? "1 hour" : choice == 0 ? "Permanent (no time limit)" : choice + " hours") { Tag = choice };
                item.Click += async (s, e) => await ChangeSessionHours(choice);
                sessionLength.DropDownItems.Add(item);
            }
            sessionLength.DropDownItems.Add(new ToolStripSeparator());
            sessionLength.DropDownItems.Add(new ToolStripMenuItem("New connections to this PC") { Enabled = false });
            AppTheme.Menu(sessionLength.DropDown);
            sessionLength.Enabled = desktopOptions != null;
            optionsMenu.Items.Add(new ToolStripSeparator());
            var startupHelp = new ToolStripMenuItem("Startup applies after you sign in to Windows") { Enabled = false };
            optionsMenu.Items.Add(startupHelp);
            optionsMenu.Items.Add(new ToolStripSeparator());
            var minimise = optionsMenu.Items.Add("Minimise to tray", null, (s, e) => HideToTray());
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
                        if (Program.ReopenAfterUpdate ? desktopOptions.MinimiseAfterUpdate : desktopOptions.StartMinimised) BeginInvoke(new Action(HideToTray));
                    }
                    catch (Exception ex) { ShowError("Could not read startup options: " + ex.Message); }
                };
                Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) HideToTray(); else trayRestoreState = WindowState; };
            }
            Disposed += (s, e) =>
            {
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
                foreach (ToolStripItem item in sessionLength.DropDownItems)
                    if (item is ToolStripMenuItem choice && choice.Tag is int hours) choice.Checked = hours == desktopOptions.SessionHours;
            }
            catch (Exception ex) { ShowError("Could not read startup options: " + ex.Message); }
        }

        private async Task ChangeSessionHours(int hours)
        {
            if (desktopOptions == null) return;
            try
            {
                var response = await WebRequest.CreateHttp(serverUrl.TrimEnd('/') + "/desktop/session-hours").PostJsonAsync(new { hours }, 8000);
                if (response.StatusCode != 200) throw new InvalidOperationException(await Transfer.Message(response));
                desktopOptions.SetSessionHours(hours);
                if (current != null) current.sessionHours = hours;
                RefreshDesktopOptions();
                result.Text = "Hosting session length updated. Connect again to apply the change just after sign-in.";
                result.ForeColor = AppTheme.Ink;
            }
            catch (Exception ex) { ShowError("Could not update hosting session length: " + ex.Message); }
        }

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
            if (closing || IsDisposed) return;
            try
            {
                CreateTrayIcon();
                if (WindowState != FormWindowState.Minimized) trayRestoreState = WindowState;
                Hide();
                ShowInTaskbar = false;
            }
            catch (Exception ex)
            {
                ShowFromTray();
                ShowError("Could not minimise to the tray: " + ex.Message);
            }
        }

        internal void ShowFromTray()
        {
            if (closing || IsDisposed) return;
            ShowInTaskbar = true;
            Show();
            WindowState = trayRestoreState == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        private void RenderTray(Snapshot snapshot)
        {
            if (trayIcon == null) return;
            string status = snapshot.sharing != null ? "sharing screen" : snapshot.state == "Running" ? "online" : snapshot.state == "Offline" ? "offline" : "connecting";
            trayIcon.Text = "AldeVel - " + status;
            RefreshChatNotification();
        }
    }
}
