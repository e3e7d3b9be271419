/*
 * Lets files cross by drag and drop between this PC and the remote desktop shown in the viewer,
 * and self-tests that behaviour. It also holds a UI responsiveness probe and the inbox that keeps
 * the newest view frame. Local files dropped on the picture are screened by FileDropAllowed and
 * handed to DropFiles. A remote copy is dragged out from a status-bar label, and a held
 * left-button drag that leaves the picture runs DragDirectlyOut, which ends the remote gesture,
 * asks the remote side for a drag action and runs it locally. The busy flags, remoteDragPending
 * and controlEpoch are shared by these paths; CancelRemoteFileDrag unwinds a remote drag and
 * restores the cursor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Media;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Automation;

namespace AldeVel {
    public sealed partial class ViewerWindow : Form {
        /// <summary>
        /// Wires the picture as a drop target and sets up the drag-out label. Call this once: each
        /// call attaches every handler again and adds the label to the status bar again.
        /// </summary>
        void InitializeFileDragDrop() {
            picture.AllowDrop = true;
            dragFiles.Text = "Drag copied files out";
            dragFiles.Dock = System.Windows.Forms.DockStyle.Right;
            dragFiles.Width = 205;
            dragFiles.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            dragFiles.ForeColor = AppTheme.OnNavyMuted;
            dragFiles.Cursor = System.Windows.Forms.Cursors.Hand;
            dragFiles.Visible = false;
            status.Controls.Add(dragFiles);
            // The 217-pixel right padding keeps the rest of the status content clear of the
            // 205-pixel label docked at the right.
            status.Padding = new System.Windows.Forms.Padding(16, 0, 217, 0);
            // The label's visibility is recomputed on every timer tick, not on events. It shows
            // only while no drop or drag runs, control is held and CopiedFileDrag returns a drag
            // action, so CopiedFileDrag is called on each tick.
            timer.Tick += (s, e) => {
                dragFiles.Visible = !fileDropBusy && !fileDragBusy && CanControl() && CopiedFileDrag != null && CopiedFileDrag() != null;
            };
            // The hint is cleared when the pointer leaves, but not while a drop is being
            // processed, so that drop's own message stays visible.
            picture.DragLeave += (s, e) => { if (!fileDropBusy) ClipboardMessage(""); };
            picture.DragEnter += (s, e) => UpdateFileDrop(e);
            picture.DragOver += (s, e) => UpdateFileDrop(e);
            picture.DragDrop += async (s, e) => {
                if (!FileDropAllowed(e)) return;
                // With autoConvert false only the native FileDrop list is read. A null or empty
                // list ends the drop before AllowDrop is touched.
                string[] paths = (string[])e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop, false);
                if (paths == null || paths.Length == 0) return;
                // AllowDrop is off across the await so a second drop cannot start on the picture
                // before this one finishes. The finally turns it back on even when the copy
                // throws.
                picture.AllowDrop = false;
                try {
                    // The effect stays None while the copy runs and becomes Copy only after
                    // DropFiles completes, so a failed copy reports None.
                    e.Effect = System.Windows.Forms.DragDropEffects.None;
                    // The drop position comes in screen coordinates and is converted to picture
                    // client coordinates for DropFiles.
                    await DropFiles(paths, picture.PointToClient(new System.Drawing.Point(e.X, e.Y)));
                    e.Effect = System.Windows.Forms.DragDropEffects.Copy;
                } catch (Exception ex) {
                    ClipboardMessage("Copy failed: " + ex.Message);
                    SessionLog.Failure("file copy failed", ex, "viewer drop");
                } finally {
                    picture.AllowDrop = true;
                }
            };
            // Records where the left button went down so MouseMove can measure how far the pointer
            // has travelled.
            dragFiles.MouseDown += (s, e) => {
                if (e.Button == System.Windows.Forms.MouseButtons.Left) dragOrigin = e.Location;
            };
            dragFiles.MouseMove += (s, e) => {
                if (e.Button != System.Windows.Forms.MouseButtons.Left || fileDragBusy || !CanControl() || CopiedFileDrag == null) return;
                // The system drag rectangle is centred on the press point. With a 4 by 4 DragSize
                // and a press at (100,10), the area covers x 98..101 and y 8..11, and the drag
                // begins only once the pointer leaves it.
                System.Drawing.Rectangle area = new System.Drawing.Rectangle(
                    dragOrigin.X - System.Windows.Forms.SystemInformation.DragSize.Width / 2,
                    dragOrigin.Y - System.Windows.Forms.SystemInformation.DragSize.Height / 2,
                    System.Windows.Forms.SystemInformation.DragSize.Width,
                    System.Windows.Forms.SystemInformation.DragSize.Height);
                if (area.Contains(e.Location)) return;
                // CopiedFileDrag is queried again at the moment of the drag rather than relying on
                // the label's last tick. A null action means there is nothing to drag.
                Action drag = CopiedFileDrag();
                if (drag == null) return;
                // fileDragBusy hides the label on the next tick and blocks drops and new drags
                // until drag() returns or throws. ReleaseViewerInput runs before the drag action
                // starts.
                fileDragBusy = true;
                try {
                    ReleaseViewerInput();
                    drag();
                } catch (Exception ex) {
                    ClipboardMessage("Drag failed: " + ex.Message);
                    SessionLog.Failure("file drag failed", ex, "viewer drag");
                } finally {
                    fileDragBusy = false;
                }
            };
        }
        /// <summary>
        /// A drop is accepted only when all of these hold: no other transfer runs, control is held,
        /// a DropFileOffer handler exists, the source allows Copy, the data carries a native
        /// FileDrop list, and Map succeeds for the point. The mapped point itself is discarded.
        /// </summary>
        bool FileDropAllowed(System.Windows.Forms.DragEventArgs e) {
            System.Drawing.Point point;
            return !fileDropBusy && !fileDragBusy && CanControl() && DropFileOffer != null &&
                (e.AllowedEffect & System.Windows.Forms.DragDropEffects.Copy) != 0 && e.Data != null &&
                e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop, false) &&
                Map(picture.PointToClient(new System.Drawing.Point(e.X, e.Y)), false, out point);
        }
        void UpdateFileDrop(System.Windows.Forms.DragEventArgs e) {
            // Setting the effect on every DragEnter and DragOver lets the cursor change as the
            // pointer crosses into or out of the accepted area. The hint appears only for an
            // accepted drop.
            e.Effect = FileDropAllowed(e) ? System.Windows.Forms.DragDropEffects.Copy : System.Windows.Forms.DragDropEffects.None;
            if (e.Effect == System.Windows.Forms.DragDropEffects.Copy) ClipboardMessage("Drop to copy into the open remote folder. Originals stay on this PC.");
        }

        /// <summary>
        /// Self-test of the drop path and the copied-file drag source. It returns the number of
        /// checks, throws on the first failure, and writes the passed messages to
        /// DRAG-DROP-CHECKS.txt only when every check passes.
        /// </summary>
        public static int TestFileDragDrop(string output) {
            Directory.CreateDirectory(output);
            int count = 0;
            List<string> lines = new List<string>();
            Action<bool, string> check = (ok, message) => {
                count++;
                if (!ok) throw new Exception("FAILED: " + message);
                lines.Add(message);
            };
            // Pumps the message loop while waiting so continuations posted to the UI thread inside
            // the task can run. GetResult then rethrows the task's exception.
            Action<Task> wait = t => {
                while (!t.IsCompleted) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
                t.GetAwaiter().GetResult();
            };
            // Return codes that FileCopyDrag.QueryContinueDrag is expected to give to continue,
            // drop or cancel a drag.
            const int continueDrag = 0, dropDrag = 0x40100, cancelDrag = 0x40101;

            // Logging is turned off for the test and restored in finally, even when a check
            // throws.
            bool wasEnabled = SessionLog.Enabled;
            SessionLog.Enabled = false;
            try {
                using (ViewerWindow viewer = new ViewerWindow((Engine)null, null, null)) {
                    viewer.Show();
                    // A 1000 by 600 image and a non-null controlEpoch give drops something to map
                    // onto and make the viewer controllable.
                    viewer.picture.Image = new Bitmap(1000, 600);
                    viewer.controlEpoch = "test"; viewer.viewActive = true;
                    viewer.picture.Focus(); viewer.picture.ForwardKeys = true;
                    var inputs = new List<InputEvent>();
                    int offered = 0;
                    // sendInputBatch and DropFileOffer are replaced with recorders, so the checks
                    // read the sent input and count offers without any connection.
                    viewer.sendInputBatch = (_, batch) => { inputs.AddRange(batch); return Task.FromResult(true); };
                    viewer.DropFileOffer = (_, __) => { offered++; return Task.CompletedTask; };
                    // A drop at the centre must make one offer, press a button to select the
                    // destination, and then press key 86, which the check counts as the paste.
                    wait(viewer.DropFiles(new[] { "fixture" }, new System.Drawing.Point(viewer.picture.Width / 2, viewer.picture.Height / 2)));
                    check(offered == 1 && inputs.Any(i => i.kind == "button" && i.down) &&
                        inputs.Any(i => i.kind == "key" && i.key == 86 && i.down),
                        "A drop selects the destination and pastes after the offer");

                    // Here the offer is held open with a TaskCompletionSource. A button press
                    // queued before it resolves changes the destination, so DropFiles must fail
                    // with IOException and send no key 86.
                    inputs.Clear(); var ready = new TaskCompletionSource<bool>();
                    viewer.DropFileOffer = (_, __) => ready.Task;
                    Task pendingDrop = viewer.DropFiles(new[] { "fixture" }, new System.Drawing.Point(viewer.picture.Width / 2, viewer.picture.Height / 2));
                    viewer.Queue(new InputEvent { kind = "button", button = 1, down = true });
                    ready.SetResult(true);
                    bool busy = false;
                    try { wait(pendingDrop); } catch (IOException) { busy = true; }
                    check(busy && !inputs.Any(i => i.kind == "key" && i.key == 86), "Changed destination prevents delayed paste");

                    inputs.Clear(); ready = new TaskCompletionSource<bool>();
                    pendingDrop = viewer.DropFiles(new[] { "fixture" }, new System.Drawing.Point(viewer.picture.Width / 2, viewer.picture.Height / 2));
                    // Clearing controlEpoch while the offer is pending stands for revoked control,
                    // which must likewise end in IOException without a paste.
                    viewer.controlEpoch = null; ready.SetResult(true);
                    busy = false;
                    try { wait(pendingDrop); } catch (IOException) { busy = true; }
                    check(busy && !inputs.Any(i => i.kind == "key" && i.key == 86), "Revoked control prevents delayed paste");

                    // controlEpoch is still null from the previous case, so this drop must not
                    // reach the offer handler at all.
                    viewer.DropFileOffer = (_, __) => { offered++; return Task.CompletedTask; };
                    int before = offered;
                    wait(viewer.DropFiles(new[] { "fixture" }, new System.Drawing.Point(20, 20)));
                    check(offered == before, "View-only drop cannot offer files");
                    viewer.Close();
                }

                bool allowed = true;
                // FileCopyDrag is driven directly: key state 1u means the left button is held, 0u
                // means it was released, and the allowed flag stands for control.
                FileCopyDrag source = new FileCopyDrag(() => allowed);
                check(source.QueryContinueDrag(false, 1u) == continueDrag && !source.Dropped,
                    "Holding left mouse continues without transfer");
                check(source.QueryContinueDrag(true, 1u) == cancelDrag && !source.Dropped,
                    "Escape cancels before transfer");
                allowed = false;
                check(source.QueryContinueDrag(false, 0u) == cancelDrag && !source.Dropped,
                    "Revocation cancels a pending drop");
                allowed = true;
                check(source.QueryContinueDrag(false, 0u) == dropDrag && source.Dropped,
                    "Mouse release commits copy drop");
                string file = Path.Combine(output, "drag.txt");
                File.WriteAllText(file, "drag fixture");
                // A real file is described as a virtual entry. The fetch delegate counts transfers
                // and returns the same path.
                VirtualEntry[] entries = VirtualSelection.Describe(new[] { file });
                source = new FileCopyDrag(() => allowed);
                int fetched = 0;
                VirtualClipboard clipboard = new VirtualClipboard(entries,
                    () => { fetched++; return Task.FromResult(new[] { file }); }, () => allowed);
                VirtualClipboardTests.Inspect(clipboard);
                check(fetched == 0, "Drag metadata inspection does not transfer files");
                // Asks for the contents of item 0 as an IStream. GetData must refuse with
                // IOException until a drop has been reported, and inspecting metadata must not
                // fetch.
                var format = new FORMATETC { cfFormat = VirtualClipboard.Contents, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = 0, tymed = TYMED.TYMED_ISTREAM };
                STGMEDIUM medium;
                bool refused = false;
                try { clipboard.GetData(ref format, out medium); } catch (IOException) { refused = true; }
                check(refused && fetched == 0, "File contents cannot be requested before drop");
                source.QueryContinueDrag(false, 0u);
                clipboard.GetData(ref format, out medium);
                // The medium from each successful GetData is released before the next request.
                ReleaseDragMedium(ref medium);
                check(fetched == 1 && File.ReadAllText(file) == "drag fixture", "Drop materializes a copy and preserves the original");
                // Even after the contents were fetched once, revoking control must make later
                // GetData calls refuse.
                allowed = false;
                refused = false;
                try { clipboard.GetData(ref format, out medium); } catch (IOException) { refused = true; }
                check(refused, "Revocation blocks already materialized contents");
            } finally {
                SessionLog.Enabled = wasEnabled;
            }
            File.WriteAllLines(Path.Combine(output, "DRAG-DROP-CHECKS.txt"), lines);
            return count;
        }
        /// <summary>
        /// Starts a direct drag out of the viewer when the left button, held on the remote view,
        /// leaves the picture's client area. It returns true when the event belongs to a drag,
        /// including one already running, and false to let normal input handling continue.
        /// DragDirectlyOut runs unawaited and its failures go to OperationFailed.
        /// </summary>
        bool TryDirectFileDrag(MouseEventArgs e) {
            if (fileDragBusy) return true;
            if (fileDropBusy || RequestFileDrag == null || !CanControl() || !mouseHeld.Contains(1) ||
                e.Button != MouseButtons.Left || picture.ClientRectangle.Contains(e.Location)) return false;
            TaskCapture.Catch(DragDirectlyOut(), ex => OperationFailed("remote drag", ex));
            return true;
        }
        internal bool RemoteDragPending { get { return remoteDragPending; } }

        // A file drag that the remote desktop still holds after the local hand-off; containment releases it there.
        internal sealed class RemoteDragHold : IDisposable {
            readonly Func<Task> release;
            bool held;
            public RemoteDragHold(Func<Task> release) { this.release = release; }
            /// <summary>
            /// Starts one release and waits at most the timeout. False means the release is still
            /// running. True means it finished, and awaiting it again rethrows any failure.
            /// </summary>
            public async Task<bool> ContainAsync(TimeSpan timeout) {
                Task releasing = release();
                if (await Task.WhenAny(releasing, Task.Delay(timeout)) != releasing) return false;
                await releasing; return true;
            }
            public void HoldForContainment() { held = true; }
            /// <summary>
            /// Release runs again only after HoldForContainment marked the hold. The OnlyOnFaulted
            /// continuation reads the exception so a failed release does not stay unobserved.
            /// </summary>
            public void Dispose() { if (held) { held = false; release().ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted); } }
        }
        /// <summary>
        /// Time RequestFileDrag gets to hand back a drag action; after a timeout, a late answer
        /// gets the same length again.
        /// </summary>
        const int RemoteDragStartTimeoutMilliseconds = 8000;
        RemoteDragHold remoteDrag;
        bool releaseLocalInput, remoteInput, waitingCursor;
        object hostStabilizer;
        /// <summary>
        /// Ticks every 400 ms to stop the waiting cursor once no remote drag is pending.
        /// </summary>
        readonly System.Windows.Forms.Timer remoteLiveness = new System.Windows.Forms.Timer { Interval = 400 };

        // Releases the remote mouse button from the UI thread that owns the input stream.
        Task InterruptOn(SynchronizationContext ui) {
            // The returned task completes after the posted delegate has sent a release on the UI
            // thread. If no control epoch is left it completes without sending, and a send failure
            // faults it.
            var done = new TaskCompletionSource<bool>();
            ui.Post(async delegate {
                try { if (controlEpoch != null) await sendInputBatch(controlEpoch, new[] { new InputEvent { kind = "release" } }); done.TrySetResult(true); }
                catch (Exception ex) { done.TrySetException(ex); }
            }, null);
            return done.Task;
        }
        void OperationFailed(string operation, Exception error) {
            // Shows the failure in the status line and logs it under the same operation name.
            ClipboardMessage(operation + " failed: " + error.Message);
            SessionLog.Failure(operation + " failed", error, "viewer");
        }
        // While the remote PC prepares dragged files the pointer shows that work is going on.
        void BeginRemoteLiveness(bool confirmed) {
            // Unconfirmed work shows the AppStarting cursor. Confirmed work shows the default
            // cursor, but the timer still runs.
            waitingCursor = !confirmed; picture.Cursor = confirmed ? Cursors.Default : Cursors.AppStarting;
            // Tag acts as a once-only flag, so the Tick and FormClosed handlers are attached on
            // the first call only; later calls just restart the timer.
            if (remoteLiveness.Tag == null) { remoteLiveness.Tag = this; remoteLiveness.Tick += delegate { if (!remoteDragPending) CancelRemoteLiveness(); }; FormClosed += delegate { remoteLiveness.Dispose(); }; }
            remoteLiveness.Start();
        }
        /// <summary>
        /// The disposed check skips the cursor reset on a picture already torn down during close.
        /// </summary>
        void CancelRemoteLiveness() { remoteLiveness.Stop(); if (!picture.IsDisposed) picture.Cursor = Cursors.Default; }
        /// <summary>
        /// An empty clip rectangle lifts any cursor confinement.
        /// </summary>
        void CancelCursorInterruption() { Cursor.Clip = Rectangle.Empty; }
        void HideNativeMenuCandidates() { if (picture.ContextMenuStrip != null) picture.ContextMenuStrip.Close(); }
        async Task AwaitLateCallback(Task<Action> request) {
            // Gives a request that already missed the start timeout one more window of the same
            // length. A fault seen afterwards is reported; a request still running after that is
            // left alone.
            try { await Task.WhenAny(request, Task.Delay(RemoteDragStartTimeoutMilliseconds)); if (request.IsFaulted) OperationFailed("remote drag", request.Exception.GetBaseException()); }
            catch (Exception ex) { OperationFailed("remote drag", ex); }
        }
        // The local screen position of a remote (0..65535) point.
        Point ScreenPoint(Point remote) {
            // Scales 0..65535 onto 0..width-1 and 0..height-1. For a 1000-pixel-wide picture,
            // remote X 32000 becomes 32000*999/65535 = 487. The long product avoids int overflow,
            // and Math.Max keeps a zero-size picture at 0 instead of -1.
            return picture.PointToScreen(new Point((int)((long)remote.X * Math.Max(0, picture.Width - 1) / 65535), (int)((long)remote.Y * Math.Max(0, picture.Height - 1) / 65535)));
        }
        // What the clipboard of this session is doing: the remote PC offered files, or the offer ended.
        internal void TrackClipboard(ClipboardRequest request) {
            // Requests tagged with another epoch are ignored; untagged requests are accepted.
            // Clear and expire blank the message, and any other kind shows the paste hint.
            if (request == null || (request.epoch != null && request.epoch != controlEpoch)) return;
            ClipboardMessage(request.kind == "clear" || request.kind == "expire" ? "" : "Files were copied on the remote PC. Paste them here to copy them.");
        }

        Task CancelRemoteFileDrag() {
            // The first call starts the cancel and caches its task, so later and overlapping
            // callers await the same work instead of sending another release.
            return remoteDragCancelTask ?? (remoteDragCancelTask = CancelRemoteFileDragCore());
        }
        async Task CancelRemoteFileDragCore() {
            // The current context is captured so InterruptOn can post back to it. Without a
            // context the input release is skipped and only containment runs.
            SynchronizationContext ui = SynchronizationContext.Current;
            if (ui != null) try {
                // A failed release is reported but does not stop the containment step.
                await InterruptOn(ui);
            } catch (Exception ex) {
                OperationFailed("remote drag", new IOException("remote work could not unwind", ex));
            }
            try {
                // Containment gets up to 15 seconds. When it finishes, the hold is disposed and
                // cleared; otherwise it is marked held so that its Dispose repeats the release
                // later.
                bool contained = remoteDrag != null && await remoteDrag.ContainAsync(TimeSpan.FromSeconds(15));
                if (contained) { remoteDrag.Dispose(); remoteDrag = null; }
                else if (remoteDrag != null) remoteDrag.HoldForContainment();
                releaseLocalInput = false; remoteInput = false;
            } catch (Exception ex) {
                // If containment throws, the local clipboard is also cleared after the failure is
                // reported.
                OperationFailed("remote drag", new IOException("remote work could not stop", ex));
                Clipboard.Clear();
            } finally {
                // Whatever happened above, the cursor clip, the pending flag and the liveness
                // cursor are all reset.
                waitingCursor = false; CancelCursorInterruption();
                remoteDragPending = false; CancelRemoteLiveness();
            }
        }
        /// <summary>
        /// Samples the cursor twice, 140 ms apart, while a remote drag is pending. No movement, or
        /// a move of more than 4 pixels (sum of the x and y change), confirms the drag and shows
        /// the default cursor. A small move such as (100,100) to (102,101), a total of 3, ends the
        /// pending state and cancels the remote drag.
        /// </summary>
        async Task PulseRemoteDrag() {
            KeyboardMouse.Point first; KeyboardMouse.ReadCursor(out first);
            await Task.Delay(140);
            // If the pending state ended during the delay, the second sample is not taken.
            if (!remoteDragPending) return;
            KeyboardMouse.Point second; KeyboardMouse.ReadCursor(out second);
            if ((first.x == second.x && first.y == second.y) || (Math.Abs(second.x - first.x) +
                    Math.Abs(second.y - first.y) > 4)) {
                BeginRemoteLiveness(true);
            } else {
                remoteDragPending = false;
                await CancelRemoteFileDrag();
            }
        }

        async Task DragDirectlyOut() {
            // epoch and lastPoint are captured up front. lastPoint is later converted with
            // ScreenPoint, so it is in remote 0..65535 units.
            string epoch = controlEpoch; Point local = lastPoint;
            if (epoch == null) return;
            // Escape and then a release go to the remote side before anything local starts; the
            // self-test checks that Escape comes before the release.
            InputEvent[] release = {
                new InputEvent { kind = "key", key = 27, down = true },  // Escape
                new InputEvent { kind = "key", key = 27, down = false },
                new InputEvent { kind = "release" }
            };
            await sendInputBatch(epoch, release);
            // A changed epoch means control changed during the send, and a released local button
            // means the gesture ended. In either case no drag starts, though Escape and release
            // have already been sent.
            if (controlEpoch != epoch) return;
            if (FileDragButtonDown == null || !FileDragButtonDown()) return;
            // From here on fileDragBusy and remoteDragPending are set and the unconfirmed waiting
            // cursor shows; every exit below clears fileDragBusy again.
            HideNativeMenuCandidates(); releaseLocalInput = true;
            remoteDragPending = true; BeginRemoteLiveness(false);
            fileDragBusy = true;
            Task<Action> request = RequestFileDrag(epoch, null, null);
            Task timeout = Task.Delay(RemoteDragStartTimeoutMilliseconds);
            // On timeout the cancel is started without being awaited and the late answer gets one
            // more window. Then local flags are reset and the pointer is moved back to the screen
            // position of the last remote point.
            if (await Task.WhenAny(request, timeout) != request) {
                remoteDragPending = false;
                CancelRemoteFileDrag();
                await AwaitLateCallback(request);
                hostStabilizer = null; releaseLocalInput = false; remoteInput = false;
                Cursor.Position = ScreenPoint(local);
                fileDragBusy = false;
                return;
            }
            Action drag; Exception failure;
            // Awaiting the finished request here separates a thrown failure from a null action.
            try { drag = await request; failure = null; } catch (Exception ex) { drag = null; failure = ex; }
            // The failure path resets the same state as the timeout path and rethrows, so
            // TaskCapture in TryDirectFileDrag reports it.
            if (failure != null) {
                remoteDragPending = false;
                CancelRemoteFileDrag();
                hostStabilizer = null; releaseLocalInput = false; remoteInput = false;
                Cursor.Position = ScreenPoint(local);
                fileDragBusy = false;
                throw failure;
            }
            try {
                // A null action, or a button already released, returns without dragging; the
                // finally still clears the pending and busy flags.
                if (drag == null) return;
                if (!FileDragButtonDown()) return;
                // drag() runs only after viewer input is released, and remoteInput is set only
                // after drag() returns.
                ReleaseViewerInput();
                drag();
                remoteInput = true;
            } catch (Exception ex) {
                // If the local drag throws, the remote cancel is awaited before flags are reset,
                // the pointer is restored and the error is shown.
                remoteDragPending = false;
                hostStabilizer = null;
                await CancelRemoteFileDrag();
                hostStabilizer = null; releaseLocalInput = false; remoteInput = false;
                Cursor.Position = ScreenPoint(local);
                OperationFailed("remote drag", ex);
            } finally {
                remoteDragPending = false;
                fileDragBusy = false;
            }
        }

        /// <summary>
        /// Self-test of the direct drag-out path and RemoteFileDragTarget, using recorded input and
        /// a counting RequestFileDrag. It returns the number of checks, throws on the first
        /// failure, and writes DIRECT-DRAG-CHECKS.txt only when every check passes.
        /// </summary>
        public static int TestDirectFileDrag(string output) {
            Directory.CreateDirectory(output);
            int count = 0;
            List<string> lines = new List<string>();
            Action<bool, string> check = (ok, message) => {
                count++;
                if (!ok) throw new Exception("FAILED: " + message);
                lines.Add(message);
            };
            Action<Task> wait = t => {
                // Unlike the drop test, each wait gives up after 5 seconds with a "Timed out"
                // exception, so a hung drag fails the test instead of blocking it.
                DateTime deadline = DateTime.UtcNow.AddSeconds(5);
                while (!t.IsCompleted && DateTime.UtcNow < deadline) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
                if (!t.IsCompleted) throw new Exception("Timed out");
                t.GetAwaiter().GetResult();
            };

            bool wasEnabled = SessionLog.Enabled;
            SessionLog.Enabled = false;
            try {
                using (ViewerWindow viewer = new ViewerWindow((Engine)null, null, null)) {
                    viewer.Show();
                    viewer.picture.Image = new Bitmap(1000, 600);
                    viewer.controlEpoch = "epoch"; viewer.viewActive = true;
                    viewer.picture.Focus(); viewer.picture.ForwardKeys = true;
                    // A lastPoint near the middle of the 0..65535 range and a button reported as
                    // held let DragDirectlyOut reach RequestFileDrag.
                    viewer.lastPoint = new System.Drawing.Point(32000, 32000);
                    viewer.FileDragButtonDown = () => true;
                    var inputs = new List<InputEvent>();
                    viewer.sendInputBatch = (_, batch) => { inputs.AddRange(batch); return Task.FromResult(true); };
                    int started = 0;
                    viewer.RequestFileDrag = (_, __, ___) => { started++; return Task.FromResult<Action>(() => { }); };
                    wait(viewer.DragDirectlyOut());
                    check(started == 1, "Direct gesture starts local drag without reading a pre-copied selection");
                    int escape = inputs.FindIndex(e => e.kind == "key" && e.key == 27 && e.down);
                    int release = inputs.FindIndex(e => e.kind == "release");
                    check(escape >= 0 && release > escape, "Original remote drag receives Escape before mouse release");
                    check(!viewer.remoteDragPending && !viewer.fileDragBusy, "Drag handoff clears pending state");

                    inputs.Clear();
                    // With the button reported released, Escape must still be sent but no new drag
                    // may start.
                    viewer.FileDragButtonDown = () => false;
                    wait(viewer.DragDirectlyOut());
                    check(started == 1 && inputs.Any(e => e.kind == "key" && e.key == 27),
                        "Early mouse release cancels rather than starting or moving a file");
                    RemoteForm.TestDragHandoff(viewer, output, check, wait);

                    // Clearing controlEpoch makes DragDirectlyOut return before sending any input.
                    viewer.controlEpoch = null;
                    wait(viewer.DragDirectlyOut());
                    check(started == 1, "View-only sessions cannot start direct drag");
                    viewer.Close();
                }

                string fixture = Path.Combine(output, "file.txt");
                File.WriteAllText(fixture, "original");
                DataObject files = new DataObject();
                files.SetData(DataFormats.FileDrop, new string[] { fixture });
                int captures = 0;
                bool permitted = true;
                // RemoteFileDragTarget gets the permission flag and a callback that counts
                // captures.
                using (RemoteFileDragTarget target = new RemoteFileDragTarget(() => permitted, paths => captures++)) {
                    DataObject text = new DataObject();
                    text.SetText("not a file");
                    // Each DragEventArgs carries key state 1, position (0,0), the allowed effect
                    // under test and a starting effect of None.
                    DragEventArgs drag = new DragEventArgs(text, 1, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
                    target.Inspect(drag);
                    check(captures == 0 && drag.Effect == DragDropEffects.None, "Non-file drags cannot reuse an old clipboard selection");
                    drag = new DragEventArgs(files, 1, 0, 0, DragDropEffects.Move, DragDropEffects.None);
                    target.Inspect(drag);
                    check(captures == 0 && drag.Effect == DragDropEffects.None, "Move-only drags are refused");
                    permitted = false;
                    drag = new DragEventArgs(files, 1, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
                    target.Inspect(drag);
                    check(captures == 0, "Revoked control refuses captured paths");
                    permitted = true;
                    // Inspecting the same permitted copy drag twice must capture only once and
                    // leave the file's text unchanged.
                    target.Inspect(drag);
                    target.Inspect(drag);
                    check(captures == 1 && File.ReadAllText(fixture) == "original", "A real file drag captures once without modifying its source");
                }
                // Further direct-drag request checks run in RemoteForm with the same check
                // delegate.
                RemoteForm.TestDirectDragRequests(output, check);
            } finally {
                SessionLog.Enabled = wasEnabled;
            }
            File.WriteAllLines(Path.Combine(output, "DIRECT-DRAG-CHECKS.txt"), lines);
            return count;
        }

        /// <summary>
        /// Every 500 ms a thread-pool timer posts a no-op to the UI thread that clears
        /// uiProbePending. The Exchange guard keeps at most one probe outstanding, so while the UI
        /// thread is stuck the flag stays at 1 and later ticks skip.
        /// </summary>
        void StartResponsivenessProbe() {
            responsivenessTimer = new System.Threading.Timer(_ => {
                if (Interlocked.Exchange(ref uiProbePending, 1) != 0) return;
                var posted = PerformanceTiming.Now();
                try {
                    BeginInvoke(new Action(() => Interlocked.Exchange(ref uiProbePending, 0)));
                } catch (InvalidOperationException) {
                    Interlocked.Exchange(ref uiProbePending, 0);
                }
            }, null, 500, 500);
        }

        /// <summary>
        /// Bumps frameGeneration and drops the waiting frame, so the inbox starts empty.
        /// </summary>
        void ResetFrameInbox() {
            frameGeneration++;
            waitingFrame = null;
        }

        /// <summary>
        /// A frame counts as having pixels only when it is Active and carries a non-empty byte
        /// payload.
        /// </summary>
        static bool FrameHasPixels(BinaryViewFrame frame) {
            return frame != null && frame.Info != null && frame.Info.state == "Active" && frame.Bytes != null && frame.Bytes.Length > 0;
        }

        /// <summary>
        /// Keeps a single waiting frame. A pixel-less Active frame never replaces a waiting frame
        /// that has pixels: with the same sequence, its control, controlError, clipboardOffer and
        /// cursor are copied onto the waiting frame; otherwise it is dropped. For example, with seq
        /// 7 waiting with pixels, a pixel-less seq 7 merges and a pixel-less seq 8 is dropped.
        /// </summary>
        void OfferNewestFrame(BinaryViewFrame frame) {
            if (frame == null || frame.Info == null) throw new IOException("Missing session information.");
            if (waitingFrame != null && FrameHasPixels(waitingFrame) && frame.Info.state == "Active" && !FrameHasPixels(frame)) {
                if (frame.Info.sequence == waitingFrame.Info.sequence) {
                    waitingFrame.Info.control = frame.Info.control;
                    waitingFrame.Info.controlError = frame.Info.controlError;
                    waitingFrame.Info.clipboardOffer = frame.Info.clipboardOffer;
                    waitingFrame.Info.cursor = frame.Info.cursor;
                }
            } else {
                // Between two Active frames, an older sequence is ignored, such as 6 arriving
                // after 7. A newer or equal sequence, or any frame where either side is not
                // Active, replaces the waiting frame.
                if (waitingFrame != null && waitingFrame.Info.state == "Active" && frame.Info.state == "Active" &&
                    frame.Info.sequence < waitingFrame.Info.sequence) return;
                waitingFrame = frame;
            }
        }
    }
}
