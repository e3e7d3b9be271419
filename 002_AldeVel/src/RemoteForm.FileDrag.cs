/*
 * Runs the form's self-tests for desktop options, recovery behaviour and drag handoff, and
 * implements the file drag paths and the screen-sharing setup that those tests drive. Dropped
 * local files are announced to the peer as a push notice. A copied remote selection is dragged out
 * by sending a drag-request. On the host, a matching request opens a capture window, and a
 * matching drag-end closes it. On the viewer, a pull request waits for the host's files-ready
 * reply, then prepares a delayed virtual clipboard that Explorer reads when the returned action
 * runs. The drag steps share deferredDestination, capturedDragOffer/capturedDragEpoch,
 * remoteFileDragTarget and delayedFileClipboard, while screen sharing stops when Windows locks,
 * switches session, sleeps or ends the session.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AldeVel
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Drives a real, shown form through the options menu, the session-length submenu, tray
        /// minimise and restore, close-to-tray, updater exit, shutdown and the launch modes. Each
        /// check receives a condition and a name, and the screenshots are written into output. On
        /// exit the store's StartMinimised and MinimiseAfterUpdate values are set back to false and
        /// Program.ReopenAfterUpdate is restored. The start-with-Windows and start-minimised
        /// toggles are clicked on and later clicked off again.
        /// </summary>
        internal static void TestDesktopOptions(DesktopOptionsStore store, Action<bool,string> check, string output)
        {
            using (RemoteForm form = new RemoteForm(false, null, store))
            {
                // Counts FormClosing handler runs once the handler is attached further down. A
                // hide via the window X must leave it at 0, and the tray Exit item must raise it
                // to exactly 1.
                int closingEvents = 0;
                form.Show();
                // Pumps messages so the handle exists and layout has run before any bounds are
                // compared.
                Application.DoEvents();
                // The title and contextual controls are compact middle-band
                // chrome. At the window's minimum size none may overlap a
                // neighbouring button or clip outside its header.
                form.Size = form.MinimumSize;
                Application.DoEvents();
                check(form.optionsButton.Visible &&
                      form.optionsButton.Parent.ClientRectangle.Contains(form.optionsButton.Bounds) &&
                      !form.optionsButton.Bounds.IntersectsWith(form.checkUpdates.Bounds),
                    "Options and update buttons fit without overlap at minimum window size");
                // The expected unchecked state assumes the store arrives with both startup options
                // disabled.
                form.RefreshDesktopOptions();
                check(!form.windowsStartup.Checked && !form.minimisedStartup.Checked,
                    "Options menu accurately shows disabled defaults");
                // Each PerformClick toggles its option, so the second pair of clicks lower down
                // returns both options to off.
                form.windowsStartup.PerformClick();
                form.minimisedStartup.PerformClick();
                // The dropdown's column must be allocated before a normal
                // checked item paints its standard Office tick.
                check(store.StartWithWindows && store.StartMinimised &&
                      form.windowsStartup.Checked && form.minimisedStartup.Checked &&
                      form.optionsMenu.ShowCheckMargin,
                    "Menu toggles persist both user choices with a visible checkmark column");
                // Only items whose Tag is an int count as session-length choices. Separators and
                // any other items are skipped. Each click must store that Tag as SessionHours and
                // leave the item checked.
                foreach (ToolStripItem item in form.sessionLength.DropDownItems)
                {
                    ToolStripMenuItem option = item as ToolStripMenuItem;
                    if (option == null || !(option.Tag is int)) continue;
                    option.PerformClick();
                    Application.DoEvents();
                    check(store.SessionHours == (int)option.Tag && option.Checked,
                        "Session submenu saves and marks choice: " + option.Text);
                }
                // Settings are assigned so StartNetworkRequest has a URL and a key to work with.
                // Its result is serialised with JavaScriptSerializer, and the JSON must contain a
                // sessionHours field equal to 0.
                form.serviceSettings = new ServiceSettings {
                    url = "https://relay.example", enrollmentKey = new string('0', 64) };
                check(new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Serialize(form.StartNetworkRequest()).Contains("\"sessionHours\":0"),
                    "Saved session limit is passed when networking starts");

                // Showing the drop-down below the options button gives it a real width and height,
                // which the bitmap and DrawToBitmap then use.
                form.sessionLength.DropDown.Show(form.optionsButton, new Point(0, form.optionsButton.Height));
                Application.DoEvents();
                using (Bitmap bitmap = new Bitmap(form.sessionLength.DropDown.Width,
                    form.sessionLength.DropDown.Height))
                {
                    form.sessionLength.DropDown.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(Path.Combine(output, "ui-session-length.png"));
                }
                form.sessionLength.DropDown.Close();
                // The form is shown again and messages are pumped after Preview, so the options
                // menu below is anchored to a live button.
                form.Preview(Path.Combine(output, "ui-options-header.png"));
                form.Show();
                Application.DoEvents();
                form.optionsMenu.Show(form.optionsButton, new Point(0, form.optionsButton.Height));
                Application.DoEvents();
                using (Bitmap menu = new Bitmap(form.optionsMenu.Width, form.optionsMenu.Height)) {
                    form.optionsMenu.DrawToBitmap(menu, new Rectangle(Point.Empty, menu.Size));
                    menu.Save(Path.Combine(output, "ui-options-menu.png"));
                }
                form.optionsMenu.Close();

                // Minimising is expected to hide the window, drop it from the taskbar and show a
                // tray icon.
                form.WindowState = FormWindowState.Minimized;
                Application.DoEvents();
                check(!form.Visible && !form.ShowInTaskbar && form.trayIcon != null && form.trayIcon.Visible,
                    "The window minimise button hides the window but leaves a visible tray icon");
                form.ShowFromTray();
                Application.DoEvents();
                check(form.Visible && form.ShowInTaskbar && form.WindowState == FormWindowState.Normal,
                    "Tray Open restores the app window");
                // Maximising before the hide/show round trip shows whether the tray path keeps the
                // earlier WindowState.
                form.WindowState = FormWindowState.Maximized;
                Application.DoEvents();
                form.HideToTray();
                form.ShowFromTray();
                Application.DoEvents();
                check(form.WindowState == FormWindowState.Maximized,
                    "Returning from tray preserves maximised state");
                form.windowsStartup.PerformClick();
                form.minimisedStartup.PerformClick();
                check(!store.StartWithWindows && !store.StartMinimised,
                    "Both options can be switched back off through the menu");

                // The window X only hides to the tray; connections and
                // timers keep running and no closing cleanup runs.
                form.FormClosing += delegate { closingEvents++; };
                // With close-to-tray on and the timer running, Close must turn into a hide. The
                // timer stays enabled, the closing flag stays false and the counting FormClosing
                // handler never fires.
                form.closeToTrayEnabled = true;
                form.timer.Start();
                form.Close();
                Application.DoEvents();
                check(!form.Visible && !form.IsDisposed && !form.closing && form.timer.Enabled && closingEvents == 0,
                    "Window X hides without stopping connections or running clipboard and session cleanup");
                check(form.trayIcon.Visible && !form.ShowInTaskbar,
                    "Hidden window remains reachable in the tray");
                form.ShowFromTray();
                check(form.Visible && form.ShowInTaskbar,
                    "Tray Open restores a window hidden using X");
                // The tray item is found by its exact text, so renaming "Exit AldeVel" breaks this
                // lookup silently and the disposal check then fails.
                foreach (ToolStripItem item in form.trayMenu.Items) {
                    if (item.Text == "Exit AldeVel") { item.PerformClick(); break; }
                }
                check(form.IsDisposed && closingEvents == 1,
                    "Tray Exit closes and disposes the app instead of hiding it");
            }
            // A second form shows that ExitApplication disposes the form even while close-to-tray
            // is enabled.
            using (RemoteForm handoff = new RemoteForm(false, null, store)) {
                // An updater handoff must exit even when closing to the
                // tray is enabled.
                handoff.closeToTrayEnabled = true;
                handoff.Show();
                handoff.ExitApplication();
                check(handoff.IsDisposed, "Successful updater handoff exits instead of hiding");
            }
            using (RemoteForm shutdown = new RemoteForm(false, null, store)) {
                // A Windows-session close is terminal cleanup, not a request
                // to leave a running tray process during shutdown.
                shutdown.closeToTrayEnabled = true;
                shutdown.Show();
                // OnFormClosing is called directly with CloseReason.WindowsShutDown. The event
                // must not be cancelled, and the form must mark itself as closing.
                FormClosingEventArgs e = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
                shutdown.OnFormClosing(e);
                check(!e.Cancel && shutdown.closing, "Windows shutdown is not converted to a tray hide");
            }
            // A saved minimised preference starts the window hidden in the
            // notification area.
            store.SetStartMinimised(true);
            using (RemoteForm initial = new RemoteForm(false, null, store)) {
                initial.Show();
                Application.DoEvents();
                check(!initial.Visible && initial.trayIcon != null && initial.trayIcon.Visible,
                    "A fresh launch applies the saved minimised preference and remains reachable from its tray icon");
                initial.ShowFromTray();
                check(initial.Visible, "A minimised startup can be reopened");
            }
            // Program.ReopenAfterUpdate is global state, so it is saved here and restored in the
            // finally block whatever the loop does.
            bool reopenAfterUpdate = Program.ReopenAfterUpdate;
            try {
                // The updater process and minimise preference are independent.
                // Normal startup minimise must not choose updater launch, and
                // only this updater process may consume the tray preference.
                foreach (bool updateLaunch in new[] { false, true })
                foreach (bool normal in new[] { false, true })
                foreach (bool update in new[] { false, true }) {
                    Program.ReopenAfterUpdate = updateLaunch;
                    store.SetStartMinimised(normal);
                    store.SetMinimiseAfterUpdate(update);
                    using (RemoteForm mode = new RemoteForm(false, null, store)) {
                        mode.Show();
                        Application.DoEvents();
                        bool updateMinimised = updateLaunch && update;
                        check(mode.Visible != (updateMinimised ? true : normal) &&
                              (!updateMinimised || (mode.trayIcon != null && mode.trayIcon.Visible)),
                            "Launch mode honours independent normal/update preferences: "
                            + updateLaunch + "/" + normal + "/" + update);
                        if (updateMinimised) {
                            mode.ShowFromTray();
                            check(mode.Visible, "Update tray launch can be reopened");
                        }
                    }
                }
            } finally {
                Program.ReopenAfterUpdate = reopenAfterUpdate;
                // Clears the updater minimise preference even when a check throws, so it cannot
                // leak into later launches.
                store.SetMinimiseAfterUpdate(false);
            }
            // Puts the normal minimised-startup preference back to off for later tests.
            store.SetStartMinimised(false);
        }

        /// <summary>
        /// Returns the number of recovery checks that passed. The check delegate throws on the
        /// first failure, using the check's name as the message, and otherwise counts the check.
        /// The final count is also written to RESULT.txt in output.
        /// </summary>
        public static int TestRecoveryReliability(string output)
        {
            int count = 0;
            Action<bool, string> check = delegate(bool ok, string name) { if (!ok) throw new Exception(name); count++; };
            Directory.CreateDirectory(output);
            // The logging flag is captured so the finally block can restore whatever the user had
            // set.
            bool sessionLogging = SessionLog.Enabled;
            // The recovery fault fixtures intentionally produce path and
            // clipboard exceptions. Keep those out of the user's diagnostics.
            SessionLog.Enabled = false;
            try
            {
                // The form is built with no store. The in-memory clipboard and the failing
                // commands below replace the Windows ones, and the same commands object backs the
                // Engine, so commands.Calls counts every attempted clipboard operation.
                using (RemoteForm f = new RemoteForm(false, null, null))
                {
                    MemoryFileClipboard board = new MemoryFileClipboard();
                    FailingClipboardCommands commands = new FailingClipboardCommands();
                    f.fileClipboard = board;
                    f.engine = new Engine(commands);
                    f.clipboardCommands = commands;
                    f.localControlEpoch = "test";
                    f.hostClipboardActiveOverride = delegate { return true; };
                    // Resets the watch to epoch "test" at the current sequence, so the Copy below
                    // counts as a new selection.
                    f.hostClipboardWatch.Reset("test", board.Sequence);
                    board.Copy(new[] { Path.Combine(output, "missing.txt") });
                    int offers = 0;
                    f.fileNoticeSendOverride = delegate { offers++; return Task.FromResult(true); };
                    // Pumps the message loop until the task completes, because its continuations
                    // may need the UI thread. GetAwaiter().GetResult() then rethrows any failure
                    // without wrapping it in an AggregateException.
                    Action<Task> wait = delegate(Task task) {
                        while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); }
                        task.GetAwaiter().GetResult();
                    };
                    // A copied path that no longer exists is neither offered
                    // nor retried while the selection is unchanged.
                    wait(f.WatchClipboard(false));
                    check(offers == 0 && f.hostFileSource == null, "Missing clipboard file is not offered");
                    check(!f.hostClipboardWatch.Changed("test", board.Sequence, false, false, true), "Invalid unchanged selection is not retried even on focus");
                    string valid = Path.Combine(output, "valid.txt");
                    File.WriteAllText(valid, "Synthetic fixture"); board.Copy(new[] { valid });
                    // Switching existence tests must not wait for a previous
                    // error cache to expire before seeing a new valid copy.
                    f.clipboardRetryAfter = DateTime.MinValue;
                    wait(f.WatchClipboard(false));
                    check(offers == 1 && f.hostFileSource != null, "New valid copy recovers normally");
                    // A persistent Windows clipboard fault naturally triggers
                    // recovery once, then exponential backoff avoids looping.
                    wait(f.ReceiveClipboardText());
                    int failures = commands.Calls;
                    wait(f.ReceiveClipboardText());
                    check(failures > 0 && commands.Calls == failures, "Clipboard poll failures back off");
                    f.localControlEpoch = "new-test";
                    wait(f.ReceiveClipboardText());
                    check(commands.Calls > failures, "Fresh control session resets clipboard backoff");
                }

                string log = Path.Combine(output, "rotation.log");
                // Writes 262144 bytes (256 KiB) of 'x'. After Rotate, the data must sit at the
                // ".1" name and the original path must be gone.
                File.WriteAllText(log, new string('x', 262144));
                SessionLog.Rotate(log);
                check(File.Exists(log + ".1") && !File.Exists(log), "Old session log retained instead of erased");
            }
            finally { SessionLog.Enabled = sessionLogging; }
            File.WriteAllText(Path.Combine(output, "RESULT.txt"), count + " recovery checks passed");
            return count;
        }

        /// <summary>
        /// Announces locally dropped files to the peer as a viewer-side push notice with no
        /// session. The offer id comes from 24 fresh random bytes, and the entries come from
        /// VirtualSelection.Describe. Tests can replace the send through fileNoticeSendOverride. On
        /// any failure, a deferred destination that carries this offer is disposed, and the error
        /// is shown and logged.
        /// </summary>
        private async Task OfferDroppedFiles(string epoch, string[] paths)
        {
            TextClipboardPacket packet = new TextClipboardPacket { host = false, epoch = epoch, session = null };
            // Starts out empty so the catch block can compare offers even if generating the id
            // threw.
            string offer = String.Empty;
            try
            {
                offer = ServiceSecurity.Hex(SecureBytes.New(24));
                FileNotice notice = new FileNotice
                {
                    action = Engine.FilePushStart, bytes = 0, allowDeny = false,
                    entries = VirtualSelection.Describe(paths)
                };
                if (fileNoticeSendOverride != null)
                    await fileNoticeSendOverride(notice, offer, false);
                else await SendDirectDragNotice(packet, notice, offer);
            }
            catch (Exception e)
            {
                if (deferredDestination != null && deferredDestination.Notice.offer == offer)
                    deferredDestination.Dispose();
                ClipboardMessage(e.Message); SessionLog.Failure("file drop failed", e, "offer");
            }
        }

        /// <summary>
        /// Returns null when there is no deferred destination, when it is host-scoped or still
        /// downloading, when the clipboard is busy, or when DeferredAllowed rejects it. Otherwise
        /// it returns an action that sends a fire-and-forget drag-request for that destination's
        /// offer and total on the current session. The destination is captured now, so a later
        /// change to deferredDestination does not alter which offer is requested.
        /// </summary>
        private Action GetCopiedFileDrag()
        {
            DeferredDestination destination = deferredDestination;
            if (destination == null || destination.Scope.host || destination.Downloading ||
                ClipboardBusy || !DeferredAllowed(destination)) return null;
            return delegate {
                // The remote host is the only side that can enumerate its own
                // file clipboard. Ask it for a fresh bounded snapshot.
                TaskCapture.Catch(SendDirectDragNotice(new TextClipboardPacket {
                    host = false, epoch = destination.Epoch, session = currentID }, new FileNotice {
                    action = "drag-request", offer = destination.Notice.offer, total = destination.Notice.total }, null));
            };
        }

        /// <summary>
        /// The fields are cleared before Close, so anything the close triggers sees no active
        /// capture. The target's keep-alive delegate checks capturedDragOffer. Calling this method
        /// again with nothing active does nothing.
        /// </summary>
        private void StopRemoteFileDrag()
        {
            RemoteFileDragTarget old = remoteFileDragTarget;
            remoteFileDragTarget = null;
            capturedDragOffer = capturedDragEpoch = null;
            if (old != null && !old.IsDisposed) old.Close();
        }

        /// <summary>
        /// Handles drag-start and drag-end requests on the host. A drag-end closes the capture only
        /// when both the offer and the epoch match the ones recorded. Any other action replaces the
        /// current capture with a new target window, whose drop callback offers the captured paths
        /// back under the request's offer.
        /// </summary>
        private void ReceiveDragRequest(FileNotice notice, TextClipboardPacket packet)
        {
            // A capture request is only meaningful when it arrives on the host
            // side and the remote-control clipboard gate has approved this PC.
            if (!packet.host || notice.entries != null || !TextClipboardAllowed(packet))
                throw new IOException("File dragging requires approved remote control.");
            if (notice.action == "drag-end") {
                if (capturedDragOffer == notice.offer && capturedDragEpoch == packet.epoch)
                    StopRemoteFileDrag();
                return;
            }
            // Throws while a transfer or a capture is in progress, so the current target is left
            // untouched and the requester receives the error instead.
            if (ClipboardBusy || capturingDragFiles) throw new IOException("Finish the current file transfer first.");
            StopRemoteFileDrag();
            capturedDragOffer = notice.offer; capturedDragEpoch = packet.epoch;
            // Declared before assignment so the drop callback can capture the variable and reach
            // the finished target instance.
            RemoteFileDragTarget target = null;
            target = new RemoteFileDragTarget(delegate { return capturedDragOffer != null; },
                delegate(string[] paths) { TaskCapture.Catch(OfferCapturedDrag(paths, packet, notice.offer, target)); });
            remoteFileDragTarget = target; target.Show();
        }

        /// <summary>
        /// Asks the host for a file pull and returns an action that starts the local Explorer drag,
        /// or null when the request is ended, cancelled, stale or failed. keepGoing returning false
        /// marks the request abandoned at any await. When pulse is null, HostClipboard runs in the
        /// background and replaces the reply; when pulse is given, the reply stays as
        /// FilePullRequest returned it.
        /// </summary>
        private async Task<Action> RequestDirectFileDrag(string epoch,
            Func<Task> pulse, Func<bool> keepGoing)
        {
            string offer = String.Empty;
            byte[] previous = null; bool previousIsDirectory = false;
            bool exactSelection = false;
            ulong expectedSequence = 0;
            try {
                // Snapshots the local clipboard path and sequence before the request. The
                // validation delegate below compares them against later clipboard contents.
                // exactSelection is true only when a path was read.
                WindowsFileClipboard.FilePath path =
                    WindowsFileClipboard.TryGetPath(out previousIsDirectory);
                if (path != null) { previous = path.bytes; exactSelection = true; }
                expectedSequence = fileClipboard.Sequence;
                byte[] random = SecureBytes.New(24);
                offer = ServiceSecurity.Hex(random);
                // Only the hex offer string is kept; the raw random bytes are zeroed once encoded.
                CryptoPk.Zero(random);
                FileNotice notice = new FileNotice {
                    action = "pull-start", offer = offer,
                    allowDeny = false, bytes = 0 };
                // Removed form/connection tasks abandon this task directly;
                // mark both the extant request and its eventual reply inactive.
                FileNotice reply = await FilePullRequest(notice, epoch,
                    delegate { return true; },
                    delegate { return keepGoing == null || keepGoing(); });
                // The host can stop a request while its reply is in flight.
                if (reply.action == "drag-end") return null;
                // Once the host has chosen to start, keep Ctrl/Alt/Meta away
                // from Explorer without blocking the completed file data.
                VirtualClipboardInput.ClearModifiers();
                Task moving = pulse == null ? Task.Run(delegate {
                    reply = HostClipboard(reply, delegate { return true; }); }) : pulse();
                // Stops waiting once keepGoing reports false. A null keepGoing never cancels.
                await TaskCapture.WithCancellation(moving, delegate { return keepGoing != null && !keepGoing(); });
                // A stale reply from an older release/request must never
                // start a drag for this newer viewer window.
                if (keepGoing != null && !keepGoing()) return null;
                if (reply.action != "files-ready") return null;
                // Explorer's request length reaches this delegate as length and is passed on as
                // minimum. Data is served when the delayed clipboard is no longer active or when
                // DirectSelectionResolver matches the current clipboard against the snapshot and
                // the reply.
                VirtualClipboardServer delayed = new VirtualClipboardServer(epoch,
                    Engine.FilePushStart, delegate(long length) {
                        return !delayedFileClipboard.Active ||
                            DirectSelectionResolver.Matches(new DirectSelectionRequest {
                                exact = exactSelection, sequence = expectedSequence,
                                currentSequence = fileClipboard.Sequence,
                                previousIsDirectory = previousIsDirectory, previous = previous,
                                destination = deferredDestination, reply = reply, minimum = length,
                                pathAtOrAfter = WindowsFileClipboard.CopiedAtOrAfter,
                                currentPath = WindowsFileClipboard.TryGetPath });
                    });
                // Item1 yields the action that completes the handoff, and Item2 is the drag data
                // passed to AsyncFutureDrop below.
                var handoff = delayed.PrepareDragCopy();
                // delayedFileClipboard is set only here, after the host reported files-ready, so
                // an earlier return leaves the previous value in place.
                Action target = handoff.Item1(); delayedFileClipboard = delayed;
                return delegate {
                    // Explorer owns the native transfer; remote capture is
                    // over once the local OLE operation is allowed to proceed.
                    EndRemoteDrag();
                    VirtualClipboardInput.ClearModifiers();
                    offerTransfer = delayed.ShowTransfer(
                        ViewerText.CurrentStrings().TransferLookingForFiles);
                    // Do not keep the remote cursor moving while the local
                    // Explorer drop is settling.
                    pendingMoves = 0;
                    // When the OLE transfer ends, clear any stale source offer
                    // this capture caused, but keep Paste suppressed until the
                    // remote clipboard has produced a genuinely newer offer.
                    DataObject drag = AsyncFutureDrop.UnwrapOrCaller(handoff.Item2);
                    // If the drag starts, the target action runs; otherwise the transfer display
                    // and the delayed clipboard are both cleared.
                    if (TryStartClipboardDrag(delayedFileClipboard, drag, delegate { target(); }))
                        target();
                    else { offerTransfer = null; delayedFileClipboard = null; }
                };
            } catch (Exception e) {
                // Timeouts and abandoned requests end quietly. Only other exceptions are logged,
                // and every failure returns null.
                if (e is TimeoutException || (keepGoing != null && !keepGoing())) return null;
                LogException(e);
                return null;
            }
        }

        /// <summary>
        /// With the pull replaced by a pulse, a live request must return an action, pulse exactly
        /// once, leave deferredDestination holding the last offer sent, and send exactly one
        /// drag-end. A request whose keepGoing is already false must return null without pulsing
        /// again.
        /// </summary>
        internal static void TestDragHandoff(ViewerWindow v, string output,
            Action<bool, string> check, Action<Task> wait)
        {
            using (RemoteForm f = new RemoteForm(false, null, null))
            {
                f.viewer = v;
                f.fileClipboard = new MemoryFileClipboard();
                f.textClipboardAllowedOverride = delegate { return true; };
                f.virtualCurrentOverride = delegate { return true; };
                f.virtualPublishOverride = delegate { };
                string fresh = Path.Combine(output, "handoff.txt");
                File.WriteAllText(fresh, "fresh drag");
                VirtualEntry[] entries = VirtualSelection.Describe(new[] { fresh });
                string requested = null;
                int ended = 0, pulses = 0;
                // Records the offer of every notice sent and counts drag-end notices. Interlocked
                // is used because the send may complete off the UI thread.
                f.fileNoticeSendOverride = async delegate(FileNotice n, string offer, bool limit) {
                    requested = offer;
                    if (n.action == "drag-end") Interlocked.Increment(ref ended);
                    await Task.Yield();
                };

                // The replaceable pull stands in for the host reply; the
                // production caller verifies the same correlated fields.
                var task = f.RequestDirectFileDrag("epoch", delegate {
                    pulses++; return FinishedTask(); }, delegate { return true; });
                wait(task);
                check(task.Result != null && pulses == 1 &&
                      f.deferredDestination.Notice.offer == requested,
                    "Handoff accepts only the fresh request-correlated selection");
                check(ended == 1, "Completed handoff closes its remote capture target");

                task = f.RequestDirectFileDrag("epoch", delegate {
                    pulses++; return FinishedTask(); }, delegate { return false; });
                wait(task);
                check(task.Result == null && pulses == 1, "Early release cannot start a stale clipboard drag");
                // The caller's viewer is detached before disposal, since this form's closing
                // handler closes any attached viewer.
                f.viewer = null;
            }
        }
        /// <summary>
        /// A viewer-side request must throw and open no target. An approved host request opens one.
        /// A drag-end for a different offer leaves it alone, the matching drag-end disposes it, and
        /// revoking clipboard approval makes new requests throw again.
        /// </summary>
        internal static void TestDirectDragRequests(string output, Action<bool, string> check)
        {
            // A captured-drag reply must come from the current approved host
            // control stream, and stale or unrelated cancellations cannot
            // close a different direct-window import.
            using (RemoteForm f = new RemoteForm(false, null, null)) { f.textClipboardAllowedOverride = delegate { return true; };
                // A 48-character offer matches the length of the generated ids, and the 'b' offer
                // below differs from it only in content.
                string offer = new string('a', 48);
                TextClipboardPacket packet = new TextClipboardPacket {
                    host = false, epoch = "epoch", session = "session" };
                bool denied = false;
                try {
                    f.ReceiveDragRequest(new FileNotice { action = "drag-start", offer = offer }, packet);
                } catch (IOException) { denied = true; }
                check(denied && f.remoteFileDragTarget == null,
                    "Viewer-side drag requests cannot open a host capture target");
                packet.host = true;
                f.ReceiveDragRequest(new FileNotice { action = "drag-start", offer = offer }, packet);
                RemoteFileDragTarget target = f.remoteFileDragTarget;
                check(target != null, "Approved host request creates a bounded capture target");
                // A different cancellation must not destroy a live target.
                f.ReceiveDragRequest(new FileNotice { action = "drag-end", offer = new string('b', 48) }, packet);
                check(f.remoteFileDragTarget == target, "Unrelated cancellation cannot close a different drag");
                f.ReceiveDragRequest(new FileNotice { action = "drag-end", offer = offer }, packet);
                check(f.remoteFileDragTarget == null && target.IsDisposed, "Matching drag cancellation disposes its target");
                f.textClipboardAllowedOverride = delegate { return false; };
                denied = false;
                try {
                    f.ReceiveDragRequest(new FileNotice { action = "drag-start", offer = offer }, packet);
                } catch (IOException) { denied = true; }
                check(denied && f.remoteFileDragTarget == null,
                    "Denied host request creates no target");
            }
        }

        /// <summary>
        /// Builds the sharing row beneath the layout and wires capture timers, button clicks and,
        /// at runtime only, Windows session and power events. The status label fills column 0 at
        /// 100 percent, the stop button sits in the 165-pixel column 2, and the 125-pixel column 1
        /// is not filled here.
        /// </summary>
        private void InitializeScreenViewing(TableLayoutPanel layout, bool runtime)
        {
            screenRuntime = runtime;
            TableLayoutPanel requests = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = AppTheme.Soft,
                Padding = new Padding(8), Margin = new Padding(0, 4, 0, 8),
                ColumnCount = 3, RowCount = 1
            };
            sharingPanel = requests;
            requests.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            requests.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125F));
            requests.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165F));
            InitializeHostControl(requests, runtime);
            stopSharing.Text = "STOP SHARING"; stopSharing.Enabled = false;
            stopSharing.Dock = DockStyle.Fill; stopSharing.Margin = new Padding(4, 0, 0, 0);
            AppTheme.Button(stopSharing, false, true);
            stopSharing.Click += async delegate(object s, EventArgs e) {
                await StopScreen("Sharing stopped. You can request access again.");
            };
            requests.Controls.Add(stopSharing, 2, 0);
            screenStatus.Text = "Not sharing. New PCs need approval; trusted PCs can connect while this app is open.";
            screenStatus.ForeColor = AppTheme.Ink; screenStatus.Dock = DockStyle.Fill;
            screenStatus.TextAlign = ContentAlignment.MiddleLeft;
            requests.Controls.Add(screenStatus, 0, 0);
            layout.Controls.Add(requests, 0, 3);
            requestView.Click += async delegate(object s, EventArgs e) {
                await ConnectSelectedAsync();
            };
            // Regular capture runs every 150 ms. The 15 ms interaction timer stops itself once
            // input is disabled or 250 ms have passed since hostInteractionAt. Under default
            // unchecked arithmetic, that TickCount subtraction still works after the counter
            // wraps.
            captureTimer.Interval = 150;
            captureTimer.Tick += async delegate(object s, EventArgs e) {
                await CaptureAndPublish();
            };
            interactionCaptureTimer.Interval = 15;
            interactionCaptureTimer.Tick += async delegate(object s, EventArgs e) {
                if (!InputPump.Enabled || Environment.TickCount - hostInteractionAt > 250) {
                    interactionCaptureTimer.Stop(); return;
                }
                // Capture work itself bounds cadence. A timer tick while the
                // previous screenshot/encode is still in flight must not stop
                // the action-driven feedback that follows a delivered event.
                await CaptureAndPublish();
            };
            // SystemEvents are static, so the handlers are attached only at runtime and detached
            // again in FormClosed to stop the static events from keeping this form alive.
            if (runtime) {
                SystemEvents.SessionSwitch += SessionChanged;
                SystemEvents.PowerModeChanged += PowerChanged;
                SystemEvents.SessionEnding += SessionEnding;
            }
            // Closing stops local capture, dismisses any consent prompt and closes an attached
            // viewer. After the form is closed the host is stopped as well.
            FormClosing += delegate { StopLocalCapture(); if (consent != null) { consent.Dismiss(); consent = null; } if (viewer != null) viewer.Close(); };
            FormClosed += async delegate(object s, FormClosedEventArgs e) {
                if (runtime) { SystemEvents.SessionSwitch -= SessionChanged; SystemEvents.PowerModeChanged -= PowerChanged; SystemEvents.SessionEnding -= SessionEnding; }
                await StopHost();
            };
        }

        /// <summary>
        /// The flag is set and the input pump stopped at once. StopScreen is then queued onto the
        /// UI thread with BeginInvoke, but only while the form is not closing and has a handle. If
        /// the handle goes away in between, BeginInvoke's InvalidOperationException is ignored.
        /// </summary>
        private void BlockSession(string reason)
        {
            sessionBlocked = true;
            if (hostInputPump != null) hostInputPump.Stop();
            if (!closing && IsHandleCreated) {
                try { BeginInvoke(new Action(delegate { TaskCapture.Catch(StopScreen(reason), e => LogException(e)); })); }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Unlock and console or remote connect lift the block only when ScreenGrab reports capture
        /// available again. Lock, disconnects and logoff block sharing, and any other switch reason
        /// changes nothing.
        /// </summary>
        private void SessionChanged(object sender, SessionSwitchEventArgs e)
        {
            // A screenshot cannot cross a Windows lock/user/RD-session boundary.
            if (e.Reason == SessionSwitchReason.SessionUnlock || e.Reason == SessionSwitchReason.ConsoleConnect || e.Reason == SessionSwitchReason.RemoteConnect) { if (ScreenGrab.Available()) sessionBlocked = false; }
            else if (e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.ConsoleDisconnect || e.Reason == SessionSwitchReason.RemoteDisconnect || e.Reason == SessionSwitchReason.SessionLogoff) BlockSession("Sharing stopped because the Windows session changed.");
        }

        private void PowerChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Only Suspend blocks sharing; resume and status changes are ignored.
            if (e.Mode == PowerModes.Suspend) BlockSession("Sharing stopped because the PC is going to sleep.");
        }

        private void SessionEnding(object sender, SessionEndingEventArgs e) { BlockSession("Sharing stopped because the Windows session is ending."); }

        /// <summary>
        /// Resets the display token, the display list and the tile encoder, stops local control,
        /// increments captureEpoch, clears the approved id and stops both timers. The interaction
        /// deadline and the last capture stats are zeroed, and any banner is disposed.
        /// </summary>
        private void StopLocalCapture()
        {
            handledDisplayToken = null; sessionDisplays = new RemoteDisplay[0]; tileEncoder = new ScreenTileEncoder();
            StopLocalControl();
            captureEpoch++;
            approvedID = null;
            captureTimer.Stop();
            interactionCaptureTimer.Stop(); interactionCaptureUntil = 0;
            lastCaptureTick = 0; lastCaptureBytes = 0;
            if (banner != null) { banner.Dispose(); banner = null; }
        }
    }
}
