/*
 * Connects the file-transfer and clipboard-file state from service snapshots to this form's
 * windows, status line and engine commands. RenderFiles refreshes the transfer summary, passes
 * clipboard-linked transfers to RenderClipboardFile and settles other waiting incoming files by
 * policy or a consent window. The single clipboardWork field holds the one running clipboard
 * transfer: BeginClipboard or RenderClipboard creates it, snapshots move it forward, and
 * EndClipboard and CleanClipboard close it. Text clipboard sending, two polling timers, the
 * number-connect row and the save-device menu are set up here too, along with static checks that
 * drive forms built from fixture data.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel
{
    public sealed partial class RemoteForm
    {
        private void RenderFiles(FileTransfers files)
        {
            // Kept before anything else so later readers of latestFiles see this snapshot even
            // when nothing below changes.
            latestFiles = files;
            // The transfers window is optional and is refreshed only while it exists and has not
            // been disposed.
            if (transfersWindow != null && !transfersWindow.IsDisposed) transfersWindow.Render(files);
            var incoming = files == null ? null : files.incoming;
            var outgoing = files == null ? null : files.outgoing;
            // Priority order: a busy outgoing transfer wins, then a busy incoming one, then a
            // completed incoming one, then a completed outgoing one. For example, if both
            // directions are busy the text is "Sending: " plus the outgoing name.
            string summary = FileDisplay.Busy(outgoing) ? "Sending: " + outgoing.name : FileDisplay.Busy(incoming) ? "Receiving: " + incoming.name : incoming != null && incoming.state == "Completed" ? "File received and verified." : outgoing != null && outgoing.state == "Completed" ? "File sent and verified." : "Select a PC to send a file.";
            // Assigning only on change avoids setting the same text again on every snapshot.
            if (fileSummary.Text != summary) fileSummary.Text = summary;
            // An open consent window is dismissed once its incoming transfer has disappeared or
            // has left the Waiting state.
            if (fileConsent != null && (incoming == null || incoming.state != "Waiting"))
            {
                fileConsent.Dismiss();
                fileConsent = null;
            }
            // True means the incoming transfer belongs to a clipboard paste, so it must not also
            // get the ordinary consent prompt below.
            var clipboardFile = RenderClipboardFile(incoming, outgoing);
            // shownFile holds the last incoming id that was decided, so repeated snapshots of the
            // same waiting transfer are handled only once.
            if (clipboardFile == false && screenRuntime && incoming != null && incoming.state == "Waiting" && incoming.id != shownFile && !closing)
            {
                shownFile = incoming.id;
                // Checks run in order: a blocked session or missing screen capture cancels first,
                // then policy mode 2 cancels, AcceptAttended receives without asking, and any
                // other mode opens the consent window.
                if (sessionBlocked || !ScreenGrab.Available()) CancelFile(incoming.id);
                else if (FileAccessPolicy.Mode(incoming.peerId) == 2) CancelFile(incoming.id);
                else if (FileAccessPolicy.Mode(incoming.peerId) == FileAccessPolicy.AcceptAttended) AutoReceiveFile(incoming);
                else
                {
                    // Accepting writes to the path the user picked, and the callback then returns
                    // the peer's pending remember choice from FileAccessPolicy; declining cancels
                    // the transfer.
                    fileConsent = new FileConsentWindow(incoming, async requested =>
                    {
                        await engine.Call<EmptyResult>(new ResolveFileCommand { id = incoming.id, accept = true, destinationName = Path.GetFileName(requested), destinationPath = requested });
                        return FileAccessPolicy.ConsumePendingRemember(incoming.peerId);
                    }, () => CancelFile(incoming.id));
                    // The window is shown owned by this form and then activated so it comes to the
                    // front.
                    fileConsent.Show(this);
                    fileConsent.Activate();
                }
            }
            // Button states are refreshed after every render because the transfer state may have
            // changed.
            UpdateFileButtons();
        }
        /// <summary>
        /// Runs UI checks: check receives each condition and its description, and output is the
        /// folder that receives a screenshot of the main window.
        /// </summary>
        internal static void TestFileLayout(Action<bool, string> check, string output)
        {
            string target = "";
            int saves = 0;
            string selected = null;
            // The save callback counts calls and records the normalised number, so the checks can
            // tell whether a save request was made.
            using (var save = new SaveDeviceWindow(target, async number =>
            {
                saves++;
                selected = DeviceNumbers.Normalize(number);
                // Awaiting a completed task only lets the lambda be async, as the window's
                // callback type requires.
                await Task.FromResult(0);
            }))
            {
                // DoEvents lets the window create and lay out its controls before the simulated
                // clicks.
                save.Show(); Application.DoEvents();
                save.number.Text = "invalid";
                save.save.PerformClick();
                check(saves == 0, "Saving an invalid number does not make a device request");
                // A valid number is built from a fixture identity of "public:" followed by 64 'a'
                // characters.
                string saved = DeviceNumbers.For("public:" + new string('a', 64));
                save.number.Text = saved;
                save.save.PerformClick();
                check(saves == 1 && selected == DeviceNumbers.Normalize(saved), "Save device uses the normalised identity without opening a viewer");
            }
            using (var form = new RemoteForm(false))
            {
                form.Render(new Snapshot { state = "Running", peerId = "fixture-local", peers = new[] { new Peer { peerId = "fixture-family", name = "Family PC (test)", online = true } } });
                form.Show(); Application.DoEvents();
                // The options menu is searched by item text for the File transfers entry.
                bool options = false; foreach (ToolStripItem item in form.optionsMenu.Items) if (item.Text == "File transfers…") options = true;
                // A null Parent shows the send and show-files controls were never placed in the
                // main layout.
                check(options && form.sendFile.Parent == null && form.showFiles.Parent == null, "File transfers is in Options and the old main-window file row is removed");
                form.Preview(System.IO.Path.Combine(output, "ui-files-main.png"));
            }
        }

        /// <summary>
        /// Builds one row with three columns: a 125-pixel caption, a number box that takes the
        /// rest, and a 190-pixel button. The row goes into grid row 3 and spans 4 columns.
        /// </summary>
        private void InitializeNumberConnect(TableLayoutPanel grid)
        {
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            row.Controls.Add(Caption("PC number"), 0, 0);
            numberToConnect.Dock = DockStyle.Fill;
            numberToConnect.Margin = new Padding(3, 8, 8, 3);
            numberToConnect.Font = new System.Drawing.Font("Consolas", 12F);
            numberToConnect.MaxLength = 64;
            numberToConnect.AccessibleName = "PC number to connect to";
            row.Controls.Add(numberToConnect, 1, 0);
            Setup(connectNumber, "Connect by number", true);
            row.Controls.Add(connectNumber, 2, 0);
            grid.Controls.Add(row, 0, 3); grid.SetColumnSpan(row, 4);
            // Each edit re-evaluates the buttons, so the Connect button's enabled state follows
            // the typed number.
            numberToConnect.TextChanged += (s, e) => UpdateButtons();
            connectNumber.Click += async (s, e) => await ConnectByNumber();
            numberToConnect.KeyDown += async (s, e) =>
            {
                // Enter connects only when the button itself would be enabled, so the keyboard
                // follows the same rule as the click.
                if (e.KeyCode != Keys.Enter || connectNumber.Enabled == false) return;
                // Marking the key handled stops the Enter press from reaching the text box as
                // well.
                e.SuppressKeyPress = true; e.Handled = true;
                await ConnectByNumber();
            };
        }
        private void InitializeSaveDevice()
        {
            saveDeviceMenu = new ToolStripMenuItem("Save device…", null, (s, e) => ShowSaveDevice());
            // Index 0 places Save device first in the options menu.
            optionsMenu.Items.Insert(0, saveDeviceMenu);
        }
        /// <summary>
        /// Returns the number of the peer sharing with this PC when known, otherwise the number of
        /// the device HostAvailability reports as connected, and an empty string when neither
        /// exists or no snapshot has arrived.
        /// </summary>
        private string IncomingDeviceNumber()
        {
            if (current == null) return "";
            if (current.sharing != null && !string.IsNullOrEmpty(current.sharing.peerId)) return DeviceNumbers.For(current.sharing.peerId);
            Peer connected = HostAvailability.ConnectedDevice(current.peerId);
            return connected == null ? "" : DeviceNumbers.For(connected.peerId);
        }
        private void ShowSaveDevice()
        {
            // Saving needs a live engine and a snapshot in the Running state; otherwise the user
            // gets an error and no window opens.
            if (engine == null || current == null || current.state != "Running")
            {
                ShowError("Connect to the service before saving a device.");
                return;
            }
            // The window is prefilled with the incoming device number and is disposed once the
            // modal dialog returns.
            using (var save = new SaveDeviceWindow(IncomingDeviceNumber(), SaveDeviceNumber))
            {
                save.ShowDialog(this);
            }
        }
        private void InitializeClipboard()
        {
            InitializeClipboardSync();
            FormClosed += (s, e) => ClearDeferredClipboard();
            // On closing, any clipboard work is cancelled, marked ended, and its completion is set
            // to false so awaiting code stops, and then its temporary folder is cleaned.
            FormClosing += (s, e) =>
            {
                if (clipboardWork != null)
                {
                    clipboardWork.Cancel.Cancel();
                    clipboardWork.Ended = true;
                    // TrySetResult does nothing if the completion already has a result, so an
                    // earlier end does not cause an exception here.
                    clipboardWork.Completion.TrySetResult(false);
                    CleanClipboard(clipboardWork);
                }
            };
        }
        private void ClipboardMessage(string message)
        {
            // Messages are dropped while closing, since the label and viewer may already be going
            // away.
            if (closing) return;
            result.Text = message;
            if (viewer != null && !viewer.IsDisposed) viewer.ClipboardMessage(message);
        }
        /// <summary>
        /// When an override is set it replaces the control checks, but ended or cancelled work is
        /// still refused. Host work needs the current control epoch and approved session to match
        /// the request, with an active injector and no stop key; viewer work needs the viewer to
        /// hold clipboard control for the request's epoch.
        /// </summary>
        private bool LocalClipboardAllowed(ClipboardWork work)
        {
            if (clipboardAllowedOverride != null) return !work.Ended && !work.Cancel.IsCancellationRequested && clipboardAllowedOverride(work);
            if (closing || sessionBlocked || work.Ended || work.Cancel.IsCancellationRequested || !ScreenGrab.Available()) return false;
            return work.Host
                ? localControlEpoch == work.Request.epoch && approvedID == work.Request.session && injector != null && injector.Active && !ControlStopPressed()
                : viewer != null && viewer.HasClipboardControl(work.Request.epoch);
        }
        /// <summary>
        /// First checks the running work against this snapshot, then may start new host-side work
        /// from an incoming clipboard request.
        /// </summary>
        private void RenderClipboard(Snapshot snapshot)
        {
            if (!screenRuntime || closing) return;
            var clipboard = snapshot.clipboard;
            var work = clipboardWork;
            ObserveDeferredFailure(clipboard);
            if (work != null && !work.Ended)
            {
                ClipboardRequest remote = null;
                // Host work is answered by the incoming request and viewer work by the outgoing
                // one, matching the direction each side started.
                if (clipboard != null) remote = work.Host ? clipboard.incoming : clipboard.outgoing;
                // Losing control ends the work first; otherwise a terminal remote state for the
                // same id ends it, passing the remote error only when the state is Failed.
                if (!LocalClipboardAllowed(work)) EndClipboard(work, "Clipboard transfer stopped because control ended.");
                else if (remote != null && remote.id == work.Request.id && ClipboardRules.Terminal(remote.state)) EndClipboard(work, remote.state == "Failed" ? remote.error : null, false);
            }
            var incoming = clipboard == null ? null : clipboard.incoming;
            // seenClipboard lets each incoming request start at most once, and requests already in
            // a terminal state are ignored.
            if (incoming == null || incoming.id == seenClipboard || ClipboardRules.Terminal(incoming.state)) return;
            // Only one clipboard work runs at a time; since seenClipboard is not updated here, a
            // waiting request is looked at again on a later snapshot.
            if (clipboardWork != null && !clipboardWork.Ended) return;
            seenClipboard = incoming.id;
            work = new ClipboardWork { Request = incoming, Host = true };
            work.Deferred = IsDeferredReceive(work);
            // The work is stored before the try block, so the catch and later snapshots both see
            // it.
            clipboardWork = work;
            try
            {
                if (!LocalClipboardAllowed(work)) throw new IOException("Control is no longer available for clipboard files.");
                // The local clipboard's window, title and sequence are recorded when the work
                // starts.
                work.Window = fileClipboard.Window;
                work.Title = fileClipboard.Title(work.Window);
                work.Sequence = fileClipboard.Sequence;
                // Copy requests continue in the background through CopyHostClipboard, with
                // failures routed to EndClipboard; other kinds only show a status message here.
                if (incoming.kind == "copy") TaskCapture.Catch(CopyHostClipboard(work), e => EndClipboard(work, e.Message));
                else ClipboardMessage("Receiving copied files. Keep the destination window open.");
            }
            catch (Exception e) { EndClipboard(work, e.Message); }
        }
        private async Task CopyHostClipboard(ClipboardWork work)
        {
            // When the request carries an offer, the user must consent first; a refusal ends the
            // work with ResetConsent's answer text instead of creating the pending clipboard.
            if (work.Request.offer != null && await ResetConsent.RequireAsync(this, Text, true, work.Request.offer) == false) { await EndClipboard(work, ResetConsent.Answer(work.Request.offer), true); return; }
            await CreatePendingClipboard(work);
        }
        /// <summary>
        /// Returns true for any incoming transfer with a clipboard id, so RenderFiles skips its own
        /// handling, and moves the running work forward from the matching transfer.
        /// </summary>
        private bool RenderClipboardFile(FileTransfer incoming, FileTransfer outgoing)
        {
            var work = clipboardWork;
            if (work != null && !work.Ended)
            {
                // The incoming transfer is checked before the outgoing one when both could match.
                var transfer = ClipboardRules.Matches(work.Request, incoming) ? incoming : ClipboardRules.Matches(work.Request, outgoing) ? outgoing : null;
                if (transfer != null)
                {
                    work.FileId = transfer.id;
                    // A transfer that is neither busy nor Completed has stopped, so the work ends
                    // with the transfer's error or a default cancel message.
                    if (!FileDisplay.Busy(transfer) && transfer.state != "Completed") EndClipboard(work, string.IsNullOrEmpty(transfer.error) ? "Clipboard file transfer was cancelled." : transfer.error);
                    else if (transfer.direction == "Receiving")
                    {
                        // The Accepted and Unpacking flags make Accept and FlushClipboard run once
                        // each, even though snapshots repeat the same state.
                        if (transfer.state == "Waiting" && !work.Accepted) { work.Accepted = true; Accept(work, transfer); }
                        if (transfer.state == "Completed" && !work.Unpacking) { work.Unpacking = true; FlushClipboard(work, transfer.path); }
                    }
                }
            }
            if (incoming == null || string.IsNullOrEmpty(incoming.clipboardId)) return false;
            // A waiting clipboard transfer that no live work matches is timed from the first time
            // its id is seen and cancelled once later snapshots still show it after more than 3
            // seconds. For example, first seen at t=0 and seen again at 3.2 s, it is cancelled
            // then.
            if (incoming.state == "Waiting" && (work == null || work.Ended || !ClipboardRules.Matches(work.Request, incoming)))
            {
                if (unmatchedClipboardFile != incoming.id) { unmatchedClipboardFile = incoming.id; unmatchedClipboardSince = DateTime.UtcNow; }
                else if (DateTime.UtcNow - unmatchedClipboardSince > TimeSpan.FromSeconds(3)) CancelFile(incoming.id);
            }
            else unmatchedClipboardFile = null;
            return true;
        }
        private async Task AcceptClipboard(ClipboardWork work, FileTransfer transfer)
        {
            try
            {
                // Each transfer gets its own folder under the temp directory's AldeVelClipboard
                // folder, named with a new clipboard ID, so concurrent or leftover archives do not
                // collide.
                var folder = Path.Combine(Path.GetTempPath(), "AldeVelClipboard", NewClipboardID());
                Directory.CreateDirectory(folder);
                var destination = "clipboard.mbclip";
                string archive = Path.Combine(folder, destination);
                // The transfer is accepted into a fixed archive file name inside that folder.
                await engine.Call<EmptyResult>(new ResolveFileCommand { id = transfer.id, accept = true, destinationName = destination, destinationPath = archive });
                // Folder is recorded only after the accept call returns, so CleanClipboard deletes
                // it only for accepted transfers.
                work.Folder = folder;
                ClipboardMessage("Receiving copied files…");
            }
            catch (Exception e) { EndClipboard(work, e.Message); }
        }
        private async Task PublishClipboard(ClipboardWork work, string archive)
        {
            try
            {
                ClipboardMessage("Checking received clipboard files…");
                // Unpacking and publishing run on the thread pool, and ConfigureAwait(true)
                // returns to the captured context before work fields and the status label are
                // updated.
                await Task.Run(() =>
                {
                    new LocalFileClipboard().Dispose();
                    ClipboardPackage.Unpack(archive);
                    LocalFileClipboard.Publish(ClipboardPackage.Payload(archive));
                }).ConfigureAwait(true);
                // Keep stops CleanClipboard from deleting the folder whose files were just
                // published.
                work.Keep = true; work.Working = false;
                ClipboardMessage("Copied " + work.Request.count + " safely packaged item(s).");
            }
            catch (Exception e) { EndClipboard(work, e.Message); }
        }
        private void CleanClipboard(ClipboardWork work)
        {
            // Work still in progress, work whose files were published, and work without a folder
            // are left alone.
            if (work.Working || work.Keep || string.IsNullOrEmpty(work.Folder)) return;
            // Folder is cleared before the delete starts, so a second call for the same work does
            // nothing.
            string path = work.Folder; work.Folder = null;
            // The recursive delete runs on the thread pool so the UI thread does not wait for it.
            Task.Run(() => Directory.Delete(path, true));
        }
        private void CancelClipboard()
        {
            var work = clipboardWork;
            if (work != null && !work.Ended) EndClipboard(work, "Clipboard transfer stopped because control ended.");
        }
        /// <summary>
        /// When clipboardCommands is set it replaces the engine for clipboard commands, as
        /// TestTextDelivery does.
        /// </summary>
        private Task<T> ClipboardCall<T>(object command)
        {
            return (clipboardCommands ?? engine).Call<T>(command);
        }
        private void VirtualClipboardFailed(Exception e) { ReportPasteFailure(e); }
        private async Task HandleClipboardFailure(Exception e, bool cancel)
        {
            ClipboardMessage("Clipboard: " + e.Message);
            SessionLog.Failure("clipboard sync failed", e, "tick");
            // Only live work is ended, and only when the caller asks for cancellation; otherwise
            // the failure is just reported and logged.
            if (cancel) { var work = clipboardWork; if (work != null && !work.Ended) await EndClipboard(work, e.Message, true); }
        }
        private Task TickClipboard() { return WatchClipboard(false); }
        // The viewer's user copied something new: the running paste of older files stops.
        private void NoteLocalClipboardIntent()
        {
            var work = clipboardWork;
            // Only viewer-side work (Host false) is affected; the returned task is kept in a local
            // and not awaited.
            if (work != null && !work.Ended && !work.Host) { var end = EndClipboard(work, "Your local clipboard changed. Copy the files again.", true); }
        }
        // The control grant changed what the clipboard may do; without files the running transfer stops.
        private void ApplyClipboardAccess(ClipboardAccess access)
        {
            var work = clipboardWork;
            // Any live work stops when files are no longer allowed, whichever side started it.
            if (!access.files && work != null && !work.Ended) { var end = EndClipboard(work, "Clipboard file access was withdrawn.", true); }
        }
        // The remote destination changed while files are pasted: they are only staged on the remote clipboard.
        private void RemoteDestinationChanged()
        {
            var work = clipboardWork;
            // Host-side, ended or already-staged work is skipped, so a later destination change
            // sends nothing more.
            if (work == null || work.Ended || work.Host || work.Request.stage) return;
            // The flag is set before the call, so rapid repeated changes cannot send the restage
            // twice.
            work.Request.stage = true;
            // The same clipboard-begin is issued again with the same id, kind and epoch, an empty
            // offer when none exists, and staging turned on.
            var restage = ClipboardCall<ClipboardRequest>(new { command = "clipboard-begin", clipboardId = work.Request.id, clipboardKind = work.Request.kind, epoch = work.Request.epoch, clipboardOffer = work.Request.offer ?? "", clipboardStage = true });
        }
        VirtualClipboardServer delayedFileClipboard;
        object offerTransfer;
        int pendingMoves;
        string currentID { get { return approvedID; } }
        private static Task FinishedTask() { return Task.FromResult(0); }
        private Task SendDirectDragNotice(TextClipboardPacket packet, FileNotice notice, string offer)
        {
            // A non-null offer replaces the notice's own offer; the packet supplies the epoch and
            // the host flag.
            if (offer != null) notice.offer = offer;
            return SendFileNotice(notice, packet.epoch, packet.host);
        }
        // Asks the host for its copied files and waits until it offered them (files-ready) or the drag ended (drag-end).
        private async Task<FileNotice> FilePullRequest(FileNotice notice, string epoch, Func<bool> active, Func<bool> keepGoing)
        {
            await SendFileNotice(notice, epoch, false);
            // Polls every 25 ms with a 10-second deadline, and the deadline is checked only while
            // both predicates still allow waiting.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (active() && keepGoing())
            {
                var destination = deferredDestination;
                // The reply is built from the deferred destination only when both its offer and
                // its epoch match this request. Total adds the entry sizes: entries of 100, 200
                // and 700 bytes give 1000.
                if (destination != null && destination.Notice.offer == notice.offer && destination.Scope.epoch == epoch)
                {
                    long total = 0; foreach (var entry in destination.Notice.entries) total += entry.size;
                    return new FileNotice { action = "files-ready", offer = notice.offer, entries = destination.Notice.entries, total = total };
                }
                if (DateTime.UtcNow > deadline) throw new TimeoutException("The remote PC did not offer the dragged files.");
                await Task.Delay(25);
            }
            // Reached when active or keepGoing turns false, so the caller gets drag-end rather
            // than an exception.
            return new FileNotice { action = "drag-end", offer = notice.offer };
        }
        private FileNotice HostClipboard(FileNotice reply, Func<bool> allowed)
        {
            // The host's reply passes through only while it is still allowed; otherwise a drag-end
            // with the same offer is returned in its place.
            return allowed() ? reply : new FileNotice { action = "drag-end", offer = reply.offer };
        }
        private void EndRemoteDrag()
        {
            var destination = deferredDestination;
            // Tells the remote side that the current deferred drag ended; failures of the send are
            // captured by TaskCapture rather than thrown here.
            if (destination != null) TaskCapture.Catch(SendFileNotice(new FileNotice { action = "drag-end", offer = destination.Notice.offer }, destination.Scope.epoch, false));
        }
        private bool TryStartClipboardDrag(VirtualClipboardServer server, DataObject drag, Action done)
        {
            // No drag starts without an active server and a live viewer; true is returned after
            // DoDragDrop, which returns only when the drag operation finishes.
            if (server == null || !server.Active || viewer == null || viewer.IsDisposed) return false;
            viewer.DoDragDrop(drag, DragDropEffects.Copy);
            return true;
        }
        private void ClipboardInput(string epoch, InputEvent[] events)
        {
            // An input override, when set, receives the events instead of the injector.
            if (clipboardInputOverride != null) clipboardInputOverride(epoch, events);
            else injector.Apply(epoch, events);
        }
        private bool ClipboardBusy { get { return clipboardWork != null && !clipboardWork.Ended; } }
        private void ResetHostClipboard()
        {
            // The watch restarts from the current control epoch and clipboard sequence, and the
            // published offer and paths are forgotten.
            hostClipboardWatch.Reset(localControlEpoch, fileClipboard.Sequence);
            publishedClipboardOffer = null;
            publishedClipboardPaths = null;
        }
        private void InitializeClipboardSync()
        {
            InitializeTextClipboard();
            // The file clipboard is polled every 150 ms, and only after the form is first shown in
            // the screen runtime; the timer is stopped and disposed when the form closes.
            clipboardTimer.Interval = 150;
            clipboardTimer.Tick += async (s, e) => await WatchClipboard(false);
            if (screenRuntime) Shown += (s, e) => clipboardTimer.Start();
            FormClosed += (s, e) =>
            {
                clipboardTimer.Stop(); clipboardTimer.Dispose();
            };
        }
        private void ConnectClipboardViewer()
        {
            // Wires the viewer's clipboard and drag callbacks to this form; text from the viewer
            // is sent with the host flag false.
            viewer.RequestFileDrag = RequestDirectFileDrag; viewer.DropFileOffer = OfferViewerFiles; viewer.CopiedFileDrag = GetCopiedFileDrag; viewer.TextClipboardTransfer = (epoch, text) => SendTextClipboardAsync(epoch, text, false);
            viewer.ReadClipboardFiles = () => fileClipboard.Files(); viewer.ClipboardReceived = () => fileClipboard.Received(); viewer.ReadClipboardText = () => fileClipboard.Text();
            // The tasks started by activation and by received offers are kept in locals and not
            // awaited.
            viewer.ClipboardActivated = () => { var watch = WatchClipboard(true); };
            viewer.ClipboardOffer = (offer, epoch) => { var receive = ReceiveClipboardOffer(offer, epoch); };
        }
        /// <summary>
        /// Joins 32 hex characters of one GUID with the first 16 of another, giving a 48-character
        /// ID.
        /// </summary>
        private static string NewClipboardID() { return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N").Substring(0, 16); }
        private Task ReceiveClipboardOffer(string offer, string epoch)
        {
            return Task.FromResult(0);
        }
        private async Task BeginClipboard(string kind, string epoch, string[] paths)
        {
            // Nothing starts while other work is live.
            if (clipboardWork != null && !clipboardWork.Ended) return;
            // The second '|'-separated part of the epoch is parsed as a bool that decides whether
            // the request is tied to the approved session; for example "e|true" uses approvedID
            // and "e|false" uses null. An epoch with no second part throws here.
            var request = new ClipboardRequest { id = NewClipboardID(), kind = kind, session = bool.Parse(epoch.Split('|')[1]) ? approvedID : null, epoch = epoch, state = "Waiting" };
            // The work counts as host work when no live viewer exists, and it can be deferred only
            // for copy requests.
            var work = new ClipboardWork { Request = request, Host = !(viewer != null && !viewer.IsDisposed), Deferred = kind == "copy" && IsDeferredReceive(new ClipboardWork { Request = request, Host = !(viewer != null && !viewer.IsDisposed) }) };
            clipboardWork = work;
            try
            {
                if (!LocalClipboardAllowed(work)) throw new IOException("Control is no longer available for clipboard files.");
                if (kind == "copy")
                {
                    // Without paths from the caller, the files currently on the local clipboard
                    // are used.
                    if (paths == null || paths.Length == 0) paths = fileClipboard.Files();
                    if (paths.Length == 0) throw new IOException("The local clipboard does not contain files.");
                    if (work.Host) { work.Window = fileClipboard.Window; work.Title = fileClipboard.Title(work.Window); work.Sequence = fileClipboard.Sequence; }
                    await PackClipboard(work, paths);
                    // Packing can end the work, in which case the count and the offer are left
                    // unset.
                    if (work.Ended) return;
                    request.count = paths.Length;
                    if (work.Host)
                    {
                        // Host copies also record a duration ceiling derived from the paths,
                        // publish the offer id, and let a live viewer track the request.
                        request.durationCeiling = ClipboardRules.DurationCeiling(paths);
                        publishedClipboardOffer = request.id;
                        if (viewer != null && !viewer.IsDisposed) viewer.TrackClipboard(request);
                    }
                    // The message depends on Deferred: deferred work is prepared for the next
                    // copy, and otherwise the copied files are reported as prepared.
                    ClipboardMessage(work.Deferred ? "Prepared for the next copy." : kind == "copy" ? "Copied files prepared." : "Preparing copied files…");
                }
                else
                {
                    // A paste asks the service for the copied files, then takes the id and
                    // conversation the service returns in place of the local ones.
                    var paste = await ClipboardCall<ClipboardRequest>(new RequestClipboardPasteCommand { epoch = epoch, requestID = request.id, session = request.session });
                    request.id = paste.id; request.conversation = paste.conversation;
                    ClipboardMessage("Getting copied files…");
                }
            }
            catch (Exception e) { await EndClipboard(work, e.Message, true); }
        }
        /// <summary>
        /// Uses the same control rules as LocalClipboardAllowed but reads them from the packet,
        /// since text has no work object to be ended or cancelled.
        /// </summary>
        private bool TextClipboardAllowed(TextClipboardPacket p)
        {
            if (textClipboardAllowedOverride != null) return textClipboardAllowedOverride(p);
            if (closing || sessionBlocked || !ScreenGrab.Available()) return false;
            return p.host
                ? localControlEpoch == p.epoch && approvedID == p.session && injector != null && injector.Active && !ControlStopPressed()
                : viewer != null && viewer.HasClipboardControl(p.epoch);
        }
        private void InitializeTextClipboard()
        {
            // Text is polled every 100 ms, and only after the form is first shown in the screen
            // runtime; the timer is disposed on close.
            textClipboardTimer.Interval = 100;
            textClipboardTimer.Tick += OnClipboardPollRequested;
            if (screenRuntime) Shown += (s, e) => textClipboardTimer.Start();
            FormClosed += (s, e) =>
            {
                textClipboardTimer.Stop(); textClipboardTimer.Dispose();
            };
        }
        private async Task SendClipboardText(string epoch, string text, bool host)
        {
            // Any clipboardWork object, even an ended one, blocks sending text.
            if (closing || sessionBlocked || !ScreenGrab.Available() || clipboardWork != null) throw new IOException("Control is no longer available for text.");
            if (fileClipboard == null) throw new IOException("The local clipboard is unavailable.");
            var packet = new TextClipboardPacket
            {
                id = NewClipboardID(),
                text = text,
                host = host,
                epoch = epoch
            };
            // The packet goes through the same override-or-engine route as ClipboardCall.
            await (clipboardCommands ?? engine).Call<EmptyResult>(new SendClipboardTextCommand { epoch = epoch, packet = packet });
        }
        /// <summary>
        /// Checks text delivery twice. First it checks that sending the same text twice sends once,
        /// that a fresh copy allows new text, and that revoked control throws IOException without
        /// sending. Then it checks that a received packet is published and acknowledged only in the
        /// host and viewer scenarios.
        /// </summary>
        internal static void TestTextDelivery(Action<bool, string> check)
        {
            using (var form = new RemoteForm(false))
            {
                var clip = new MemoryFileClipboard();
                var commands = new TextTestCommands();
                form.fileClipboard = clip;
                form.clipboardCommands = commands;
                form.textClipboardAllowedOverride = p => true;
                form.SendTextClipboardAsync("epoch", "https://clipboard.example/", false).GetAwaiter().GetResult();
                form.SendTextClipboardAsync("epoch", "https://clipboard.example/", false).GetAwaiter().GetResult();
                check(commands.Sends == 1 && commands.SentText == "https://clipboard.example/", "Automatic staging followed by Ctrl+V sends the same clipboard only once");
                // Copy(null) puts a fresh copy on the memory clipboard before the next send, so
                // new text is treated as a new clipboard.
                clip.Copy(null); form.SendTextClipboardAsync("epoch", "new text", false).GetAwaiter().GetResult();
                check(commands.Sends == 2 && commands.SentText == "new text", "A fresh copy replaces the staged text");
                form.textClipboardAllowedOverride = p => false; clip.Copy(null);
                bool blocked = false; try { form.SendTextClipboardAsync("epoch", "revoked", false).GetAwaiter().GetResult(); }
                catch (IOException) { blocked = true; }
                check(blocked && commands.Sends == 2, "Revoked desktop control cannot send copied text");
            }
            string[] scenarios = new[] { "host", "viewer", "revoked", "clipboard-changed", "file-transfer" };
            for (int i = 0; i < scenarios.Length; i++)
            {
                string scenario = scenarios[i];
                using (var form = new RemoteForm(false))
                {
                    var clip = new MemoryFileClipboard(); clip.Content = "local previous";
                    var commands = new TextTestCommands { Packet = new TextClipboardPacket { id = "test", text = "https://clipboard.example/世界", host = scenario == "host", epoch = "epoch" } };
                    form.fileClipboard = clip; form.clipboardCommands = commands; form.localControlEpoch = "epoch";
                    form.textClipboardAllowedOverride = p => scenario != "revoked";
                    // In this scenario the local clipboard changes during polling, so the received
                    // text must not be written over it.
                    if (scenario == "clipboard-changed") commands.PollAction = () => clip.Content = "new local text";
                    // A live file work object must block text delivery in this scenario.
                    if (scenario == "file-transfer") form.clipboardWork = new ClipboardWork();
                    var delivery = form.ReceiveClipboardText();
                    // The message queue is pumped with 1 ms sleeps instead of blocking directly on
                    // the task, so work the delivery posts back to this thread can run.
                    while (!delivery.IsCompleted)
                    {
                        Application.DoEvents();
                        Thread.Sleep(1);
                    }
                    delivery.GetAwaiter().GetResult();
                    bool expected = scenario == "host" || scenario == "viewer";
                    check((clip.Content == "https://clipboard.example/世界" && clip.Imported) == expected, "Text delivery respects control, clipboard changes and file transfers: " + scenario);
                    // An empty acknowledgement is expected exactly when the text was published.
                    check((commands.Ack == "") == expected, "Text acknowledgement reflects actual desktop publication: " + scenario);
                    // The fixture work is cleared before the form is disposed.
                    form.clipboardWork = null;
                }
            }
        }
    }
}
