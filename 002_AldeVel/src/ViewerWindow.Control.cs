/*
 * Manages the viewer's remote-control state, picture-quality selector, send-file button and
 * clipboard shortcuts, along with self-tests that drive them through synthetic frames and stubbed
 * delegates. ApplyControl turns each ViewInfo into a control epoch. When the epoch changes, queued
 * input and keyboard forwarding are dropped, and the clipboard paths compare against that same
 * epoch before sending or reporting anything. Quality changes go through the changePictureQuality
 * delegate, and ApplyQuality ignores frames that disagree with expectedQuality until the host
 * confirms. Text paste waits for the remote clipboard transfer, then queues Ctrl+V only if the
 * epoch and ClipboardDestinationRevision captured beforehand are unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace AldeVel
{
    public sealed partial class ViewerWindow : Form
    {
        /// <summary>
        /// Applies the control part of a host status snapshot: it records any error text, derives
        /// the current control epoch, resets input state when that epoch changes, and refreshes the
        /// buttons and title.
        /// </summary>
        private void ApplyControl(ViewInfo info)
        {
            // A host-reported error is adopted only while no local control request is in flight
            // and no local input failure is held. This keeps a specific local message from being
            // replaced by a generic one such as "Control stopped.", as TestControls checks.
            if (!controlBusy && !localControlFailure) {
                if (!string.IsNullOrEmpty(info.controlError)) {
                    controlMessage = info.controlError;
                    // Logs a status only when it differs from the last one logged, so the same
                    // error arriving with every frame is written once.
                    if (lastLoggedControl != controlMessage) {
                        lastLoggedControl = controlMessage;
                        SessionLog.Write("control status", controlMessage);
                    }
                }
            }
            viewActive = info.state == "Active";
            ControlInfo c = info.control ?? new ControlInfo();
            // The epoch survives only if the view is active, control is allowed, the epoch is
            // non-empty, it is not the blocked epoch, and no stop is in progress. For example,
            // state "Active" with allowed=true and epoch "drain" yields "drain", while a default
            // ControlInfo yields null.
            string epoch = viewActive && c.allowed && !string.IsNullOrEmpty(c.epoch) && c.epoch != blockedEpoch && !controlStopping ? c.epoch : null;
            // Fires on every grant, revocation or switch to a new epoch. A repeated frame with the
            // same epoch leaves queued input and focus untouched.
            if (epoch != controlEpoch) {
                shortcutRouting.Release();
                // Clearing the queue and held buttons here means input gathered under the old
                // epoch is never sent under a new one or after revocation.
                queued.Clear(); mouseHeld.Clear(); picture.ForwardKeys = false; picture.Capture = false;
                controlEpoch = epoch;
                // A fresh grant wipes the previous failure and message so that the new session
                // starts clean; TestControls checks this with epoch "fresh".
                if (epoch != null) { localControlFailure = false; controlMessage = ""; lastLoggedControl = ""; SessionLog.Write("control allowed", ""); }
            }
            // Pending means the host reports an outstanding control request while viewing; this
            // drives the button states below.
            controlPending = viewActive && !string.IsNullOrEmpty(c.requested);
            UpdateControlButtons();
            UpdatePermission();
        }
        private void UpdateControlButtons() {
            // Requesting is offered only while an image is showing in an active view and nothing
            // else is held, pending, busy or stopping.
            requestControl.Enabled = viewActive && HasImage && controlEpoch == null && !controlPending && !controlBusy && !controlStopping;
            // Stop stays available both while control is held and while a request is still
            // pending, so either can be cancelled.
            stopControl.Enabled = controlEpoch != null || controlPending;
            UpdateViewerChromeControl();
        }
        private void UpdatePermission() {
            // Writes the title only when it differs, which avoids a redundant window-text update
            // on every status refresh.
            string title = "AldeVel - " + chromePeerName;
            if (Text != title) Text = title;
        }

        // Exercised without user input; verifies that queued input drains in
        // order and that revoking control discards what was not yet sent.
        internal static void TestInputDrain(Action<bool, string> check) {
            // The null engine leaves changePictureQuality unset, so the test can install its own
            // sendInputBatch and drive completion by hand.
            using (var window = new ViewerWindow((Engine)null, null, null)) {
                window.picture.Image = new Bitmap(32, 32);
                window.ApplyControl(new ViewInfo { state = "Active", control = new ControlInfo { allowed = true, epoch = "drain" } });
                var first = new TaskCompletionSource<object>();
                var sent = new List<InputEvent>();
                int batches = 0;
                // Every send blocks on first, so the first queued event stays in flight while the
                // next 130 arrive.
                window.sendInputBatch = async (epoch, batch) => { await first.Task; batches++; sent.AddRange(batch); };

                window.Queue(new InputEvent { kind = "key", key = 65, down = true });
                // Alternates key 65 down and key 66 up to make any reordering or duplication
                // visible.
                for (int i = 0; i < 130; i++) window.Queue(new InputEvent { kind = "key", key = 65 + (i % 2), down = i % 2 == 0 });
                check(sent.Count == 0 && window.queued.Count == 130, "Input arriving during an IPC send stays ordered in a bounded queue");
                first.SetResult(null);
                var deadline = DateTime.UtcNow.AddSeconds(1);
                while (window.inputBusy && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(1); }
                // Expects the 130 held events to drain in three further batches once the first
                // send completes, with nothing left queued: 131 events across 4 batches in total.
                check(!window.inputBusy && sent.Count == 131 && batches == 4 && window.queued.Count == 0, "Queued typing drains immediately in bounded batches without another timer tick");
                bool order = true;
                // Offset by one because sent[0] is the single event from the first batch.
                for (int i = 0; i < 130; i++) order &= sent[i + 1].key == 65 + (i % 2) && sent[i + 1].down == (i % 2 == 0);
                check(order, "Draining preserves every key down and key up exactly once");

                var changed = new TaskCompletionSource<object>();
                sent.Clear();
                // The new stub blocks on changed, so revocation happens while one send is still
                // outstanding.
                window.sendInputBatch = async (epoch, batch) => { await changed.Task; sent.AddRange(batch); };
                window.Queue(new InputEvent { kind = "key", key = 66, down = true });
                window.Queue(new InputEvent { kind = "key", key = 66, down = false });
                // A default ControlInfo is not allowed, so the derived epoch becomes null and
                // ApplyControl clears the queue.
                window.ApplyControl(new ViewInfo { state = "Active", control = new ControlInfo() });
                changed.SetResult(null);
                deadline = DateTime.UtcNow.AddSeconds(1);
                while (window.inputBusy && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(1); }
                // Only the event already handed to the blocked send is recorded. The second queued
                // event was discarded by the revocation before it could be sent.
                check(!window.inputBusy && sent.Count == 1 && window.queued.Count == 0 && !window.CanControl(), "Revoking control discards unsent input even when the previous IPC completes late");
            }
        }

        // UI check only: synthetic frame, no remote desktop or user window control.
        internal static void TestControls(Action<bool, string> check, string output)
        {
            using (var window = new ViewerWindow((Engine)null, null, null))
            using (var bmp = new Bitmap(640, 360)) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.Clear(Color.Teal);
                    g.DrawString("Synthetic remote desktop", SystemFonts.DefaultFont, Brushes.White, 40, 40);
                }
                // Encodes a real bitmap and passes it as base64, which is the same form an
                // ordinary frame carries.
                CapturedFrame f = ScreenGrab.Encode(bmp, "high");
                var info = new ViewInfo { state = "Active", peer = "family-pc (test)", peerId = "fixture-family", width = 640, height = 360, sequence = 1 };
                window.Display(new ViewFrame { info = info, image = Convert.ToBase64String(f.Bytes) });
                window.Show();
                Application.DoEvents();
                check(window.windowQuality.Visible && window.windowQuality.Enabled
                    && window.windowQuality.Parent.ClientRectangle.Contains(window.windowQuality.Bounds), "Picture quality selector is visible and available while connected");
                check(!window.CanControl() && window.requestControl.Enabled, "Viewing alone does not enable input");
                // The same ViewInfo object is mutated and displayed again, so each later step
                // reuses the peer and size set above.
                info.control = new ControlInfo { allowed = true, epoch = "test" };
                window.Display(new ViewFrame { info = info });
                check(window.CanControl() && !window.picture.ForwardKeys && window.stopControl.Enabled, "Grant requires image focus before keyboard forwarding");
                window.picture.Focus(); window.picture.ForwardKeys = true;
                int x = window.picture.Width / 2, y = window.picture.Height / 2;
                // Packs the client point as Win32 mouse messages expect, with y in the high word
                // and x in the low word of lParam.
                IntPtr pos = new IntPtr(y << 16 | x);
                // wParam 1, 2 and 16 are the Win32 MK_LBUTTON, MK_RBUTTON and MK_MBUTTON flags for
                // the button held during the message.
                InputTests.SendMessage(window.picture.Handle, AldeVel.NativeMethods.WM_LBUTTONDOWN, new IntPtr(1), pos);
                InputTests.SendMessage(window.picture.Handle, AldeVel.NativeMethods.WM_LBUTTONUP, IntPtr.Zero, pos);
                check(window.queued.Count == 2 && window.queued[0].kind == "button" && window.queued[0].down && !window.queued[1].down && window.picture.ForwardKeys, "Normal mouse release preserves keyboard control");
                window.queued.Clear();
                InputTests.SendMessage(window.picture.Handle, AldeVel.NativeMethods.WM_LBUTTONDOWN, new IntPtr(1), pos);
                InputTests.SendMessage(window.picture.Handle, AldeVel.NativeMethods.WM_LBUTTONUP, IntPtr.Zero, pos);
                // The double-click message is expected to be queued as a second button-down, so
                // two down/up pairs result.
                InputTests.SendMessage(window.picture.Handle, AldeVel.NativeMethods.WM_LBUTTONDBLCLK, new IntPtr(1), pos);
                InputTests.SendMessage(window.picture.Handle, AldeVel.NativeMethods.WM_LBUTTONUP, IntPtr.Zero, pos);
                check(window.queued.Count == 4 && window.queued[2].down && !window.queued[3].down, "Double-click forwards two complete clicks");
                window.queued.Clear();
                InputTests.SendMessage(window.picture.Handle, AldeVel.NativeMethods.WM_RBUTTONDOWN, new IntPtr(2), pos);
                InputTests.SendMessage(window.picture.Handle, AldeVel.NativeMethods.WM_RBUTTONUP, IntPtr.Zero, pos);
                InputTests.SendMessage(window.picture.Handle, AldeVel.NativeMethods.WM_MBUTTONDOWN, new IntPtr(16), pos);
                InputTests.SendMessage(window.picture.Handle, AldeVel.NativeMethods.WM_MBUTTONUP, IntPtr.Zero, pos);
                // In queued events the right button is numbered 2 and the middle button 3.
                check(window.queued.Count == 4 && window.queued[0].button == 2 && window.queued[2].button == 3 && window.picture.ForwardKeys, "Right and middle mouse buttons preserve focus");
                window.queued.Clear();
                Message m = Message.Create(window.picture.Handle, AldeVel.NativeMethods.WM_KEYDOWN, (IntPtr)65, IntPtr.Zero);
                check(window.picture.PreProcessMessage(ref m) && window.queued.Count == 1 && window.queued[0].key == 65, "Focused viewer routes key down into input queue");
                // Simulates a local click that lands inside the remote picture; forwarding must
                // survive it.
                window.ObserveLocalClick(true);
                check(window.picture.ForwardKeys, "Clicks inside remote screen retain keyboard capture");
                // Observing a null window handle stands for a click outside the viewer, such as on
                // the taskbar. Consuming it must stop forwarding and queue a single release event.
                window.localClicks.Observe(IntPtr.Zero);
                window.ConsumeLocalClick();
                check(!window.picture.ForwardKeys && window.queued.Count == 1 && window.queued[0].kind == "release",
                    "Local taskbar click releases remote input even without a focus change");
                int marker = window.queued.Count;
                // Key code 27 is Escape. After the outside click it must stay local and not reach
                // the queue.
                Message reservedKey = Message.Create(window.picture.Handle, AldeVel.NativeMethods.WM_KEYDOWN, (IntPtr)27, IntPtr.Zero);
                window.picture.PreProcessMessage(ref reservedKey);
                check(window.queued.Count == marker, "Shell key after outside click is not forwarded into the remote queue");
                InputTests.SendMessage(window.picture.Handle, AldeVel.NativeMethods.WM_LBUTTONDOWN, new IntPtr(1), pos);
                InputTests.SendMessage(window.picture.Handle, AldeVel.NativeMethods.WM_LBUTTONUP, IntPtr.Zero, pos);
                check(window.picture.ForwardKeys, "Clicking remote screen explicitly restores keyboard capture");
                // Expects the earlier queue to be replaced by exactly one release event and
                // forwarding to be turned off.
                window.ReleaseViewerInput();
                check(window.queued.Count == 1 && window.queued[0].kind == "release" && !window.picture.ForwardKeys, "Viewer focus loss clears buffered input and releases keys");
                window.Preview(Path.Combine(output, "ui-control-viewer.png"));
                info.control = new ControlInfo();
                window.Display(new ViewFrame { info = info });
                check(!window.CanControl() && window.queued.Count == 0 && window.HasImage,
                    "Revocation keeps viewing and discards queued input");
                // From here the status text is checked against host errors across repeated frames
                // and a held local failure.
                info.controlError = "Control connection interrupted. Viewing remains open; request control again.";
                window.Display(new ViewFrame { info = info });
                check(window.status.Text == info.controlError && window.HasImage, "Control failure is displayed while viewing stays open");
                window.Display(new ViewFrame { info = info });
                check(window.status.Text == info.controlError, "Screen refresh does not erase the disconnect reason");
                window.Preview(Path.Combine(output, "ui-control-error.png"));
                // Sets a local failure directly to show that the later generic host message does
                // not replace it.
                window.localControlFailure = true;
                window.controlMessage = "Specific input failure";
                info.controlError = "Control stopped.";
                window.Display(new ViewFrame { info = info });
                check(window.status.Text == "Specific input failure", "Generic stop acknowledgement does not erase the input error");
                info.controlError = "";
                info.control = new ControlInfo { allowed = true, epoch = "fresh", revision = 2 };
                window.Display(new ViewFrame { info = info });
                check(window.CanControl() && window.controlMessage == "", "Fresh approval clears the old error");
            }
        }

        /// <summary>
        /// Builds the windowed quality drop-down. Index 0 is High quality and index 1 is Less data,
        /// which ApplyQuality maps to "high" and "balanced". The drop-down stays disabled until an
        /// active frame arrives.
        /// </summary>
        private void InitializeQuality(TableLayoutPanel top) {
            qualityChoice.DropDownStyle = ComboBoxStyle.DropDownList;
            qualityChoice.Items.Add("High quality");
            qualityChoice.Items.Add("Less data");
            qualityChoice.SelectedIndex = 0;
            qualityChoice.Enabled = false;
            qualityChoice.Dock = DockStyle.Fill;
            qualityChoice.Margin = new Padding(5, 13, 7, 0);
            top.Controls.Add(qualityChoice, 2, 0);
            // With an engine, a change is sent as the "view-quality" command. The tests assign
            // their own delegate instead.
            if (engine != null) {
                changePictureQuality = quality => engine.Call<ViewInfo>(new { command = "view-quality", value = quality });
            }
            qualityChoice.SelectionChangeCommitted += async delegate {
                // ConfigureAwait(true) keeps the commit's continuation on the UI thread, where the
                // controls are touched.
                await CommitPictureQuality().ConfigureAwait(true);
            };
        }

        /// <summary>
        /// Keeps the full-screen button, the windowed button and the drop-down enabled together.
        /// The drop-down is written only when its state really differs.
        /// </summary>
        private void SetQualityEnabled(bool enabled) {
            fullScreenQuality.Enabled = enabled;
            windowQuality.Enabled = enabled;
            if (qualityChoice.Enabled != enabled) qualityChoice.Enabled = enabled;
        }

        /// <summary>
        /// Syncs the quality controls with a frame. Leaving the active state clears any pending
        /// expectation and disables everything. While a change is unresolved, frames that disagree
        /// with expectedQuality are ignored.
        /// </summary>
        private void ApplyQuality(ViewInfo info) {
            bool active = info.state == "Active" && !ended;
            if (!active) {
                expectedQuality = null;
                // Closes an open list so that a choice cannot be committed after the session ends.
                qualityChoice.DroppedDown = false;
                SetQualityEnabled(false);
                return;
            }
            // While a request is running or the user has the list open, the shown selection is
            // left alone so a frame does not overwrite it.
            if (!qualityBusy && !qualityChoice.DroppedDown) {
                // Any value other than "balanced", including null, is treated as "high".
                string confirmed = (info.quality == "balanced") ? "balanced" : "high";
                // Ignore stale frames until the host has confirmed the values
                // returned by the successful change request.
                if (expectedQuality == null || confirmed == expectedQuality) {
                    expectedQuality = null;
                    int index = (confirmed == "balanced") ? 1 : 0;
                    if (qualityChoice.SelectedIndex != index) qualityChoice.SelectedIndex = index;
                }
            }
            // Re-enables the controls only when no quality request is outstanding.
            SetQualityEnabled(!qualityBusy);
        }

        /// <summary>
        /// Builds the send-file button in column 3 of the top table. It starts disabled and is
        /// enabled elsewhere while viewing.
        /// </summary>
        private void InitializeViewerFiles(TableLayoutPanel top) {
            viewerSendFile.Text = "Send file...";
            viewerSendFile.Dock = DockStyle.Fill;
            viewerSendFile.Enabled = false;
            top.Controls.Add(viewerSendFile, 3, 0);
            viewerSendFile.Click += delegate {
                // Forwarded input is released before the file flow starts, so no remote keys or
                // buttons stay held behind it.
                ReleaseViewerInput();
                if (SendFile != null) SendFile();
            };
        }

        // Screen updates are refreshed while viewing, but their status text
        // must not change between frames. Repeated identical SetWindowText
        // calls can still make Windows repaint the title position sequence.
        // The transfer, quality and error messages deliberately remain.
        internal static void TestStableViewerStatus(Action<bool, string> check) {
            using (var window = new ViewerWindow((Engine)null, null, null))
            using (var bitmap = new Bitmap(96, 54)) {
                CapturedFrame frame = ScreenGrab.Encode(bitmap, "high");
                var info = new ViewInfo {
                    state = "Active", peer = "Test PC", peerId = "fixture",
                    width = 96, height = 54, sequence = 1
                };
                window.Display(new ViewFrame { info = info, image = Convert.ToBase64String(frame.Bytes) });
                int changes = 0;
                // The counter starts after the first frame, so any status text write during the
                // next 23 frames counts as a change.
                window.status.TextChanged += delegate { changes++; };
                for (int i = 2; i < 25; i++) {
                    info.sequence = i;
                    window.Display(new ViewFrame { info = info, image = Convert.ToBase64String(frame.Bytes) });
                }
                check(changes == 0 && !window.status.Text.Contains("Frame"), "Viewer status does not change or show a counter as frames arrive");
                window.SendFile = delegate { };
                window.Display(new ViewFrame { info = info });
                window.Show();
                Application.DoEvents();
                check(window.viewerSendFile.Enabled && window.sessionSend.Enabled
                    && window.sessionButton.Visible
                    && window.sessionButton.Parent.ClientRectangle.Contains(window.sessionButton.Bounds),
                    "Send file is available from the active viewer");
            }
        }

        /// <summary>
        /// Invokes the protected OnSelectionChangeCommitted by reflection so that a test can raise
        /// the commit event without a real user choice.
        /// </summary>
        private static void CommitSelection(ComboBox choice) {
            // ComboBox raises this event only when a user chooses an item.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(choice, new object[] { EventArgs.Empty });
        }

        private static void PumpQuality() {
            // Let a synchronous fixture respond to the synthetic request
            // without blocking on WaitHandle.WaitOne.
            for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(10); }
        }

        // UI fixture: simulated host, no remote PC.
        public static int TestQualitySelection(string output) {
            int checks = 0;
            var names = new List<string>();
            Action<bool, string> check = delegate(bool ok, string name) {
                if (!ok) throw new Exception(name);
                checks++; names.Add(ok ? "PASS " + name : "FAIL " + name);
            };
            using (var window = new ViewerWindow((Engine)null, null, null)) {
                int requests = 0;
                string requested = null;
                var pending = new TaskCompletionSource<ViewInfo>();
                // Each request is counted and its value stored, and the call stays pending until
                // the test resolves the current pending source.
                window.changePictureQuality = delegate(string q) {
                    requests++; requested = q; return pending.Task;
                };
                var info = new ViewInfo { state = "Active", quality = "high", peer = "Quality test", peerId = "synthetic" };
                window.Display(new ViewFrame { info = info });
                window.Show(); PumpQuality();
                // Opens the shared quality menu from the windowed button. The 30 refreshes below
                // must neither close the menu nor send a request.
                window.windowQuality.PerformClick(); PumpQuality();
                for (int i = 0; i < 30; i++) {
                    window.Display(new ViewFrame { info = info });
                    Application.DoEvents();
                }
                check(window.fullScreenQualityMenu.Visible && window.fullScreenQualityMenu.SourceControl == window.windowQuality
                    && requests == 0, "Frame refreshes preserve the windowed quality menu without changing quality");
                check(((ToolStripMenuItem)window.fullScreenQualityMenu.Items[0]).Checked, "Confirmed quality is ticked");
                window.fullScreenQualityMenu.Close();
                check(requests == 0, "Closing the menu sends no request");
                ((ToolStripMenuItem)window.fullScreenQualityMenu.Items[1]).PerformClick();
                check(requests == 1 && requested == "balanced" && window.qualityBusy
                    && !window.windowQuality.Enabled && !window.fullScreenQuality.Enabled,
                    "Less data sends exactly one change and disables both quality buttons while pending");
                // This frame still reports "high" while the "balanced" request is pending, so the
                // selection must stay at index 1.
                window.Display(new ViewFrame { info = info });
                check(window.qualityChoice.SelectedIndex == 1, "Old frames cannot replace a pending quality selection");
                pending.SetResult(new ViewInfo { quality = "balanced" });
                PumpQuality();
                // After acknowledgement, expectedQuality still holds "balanced", so this stale
                // "high" frame is ignored.
                window.Display(new ViewFrame { info = info });
                check(window.qualityChoice.Enabled && window.qualityChoice.SelectedIndex == 1,
                    "A stale frame after acknowledgement cannot undo the chosen quality");
                info.quality = "balanced"; window.Display(new ViewFrame { info = info });
                check(window.expectedQuality == null, "Matching frame confirms the new quality");
                pending = new TaskCompletionSource<ViewInfo>();
                ((ToolStripMenuItem)window.fullScreenQualityMenu.Items[0]).PerformClick();
                pending.SetResult(new ViewInfo { quality = "high" }); PumpQuality();
                info.quality = "high"; window.Display(new ViewFrame { info = info });
                check(requests == 2 && requested == "high" && window.qualityChoice.SelectedIndex == 0
                    && window.qualityChoice.Enabled, "High quality can be selected again through the same committed-choice event");
                pending = new TaskCompletionSource<ViewInfo>();
                ((ToolStripMenuItem)window.fullScreenQualityMenu.Items[1]).PerformClick();
                // A failed request must put the selection back to the confirmed "high" and clear
                // qualityBusy.
                pending.SetException(new IOException("Synthetic quality failure")); PumpQuality();
                window.Display(new ViewFrame { info = info });
                check(window.qualityChoice.Enabled && window.qualityChoice.SelectedIndex == 0 && !window.qualityBusy,
                    "Failed quality change restores confirmed quality and leaves the selector usable");
                // Full-screen mode uses the same menu items and request path, so the pending and
                // restored states are checked on the full-screen button.
                window.SetFullScreen(true);
                pending = new TaskCompletionSource<ViewInfo>();
                ((ToolStripMenuItem)window.fullScreenQualityMenu.Items[1]).PerformClick();
                check(requested == "balanced" && !window.fullScreenQuality.Enabled,
                    "Full-screen quality invokes the shared request and disables while pending");
                pending.SetResult(new ViewInfo { quality = "balanced" }); PumpQuality();
                check(window.fullScreenQuality.Enabled && window.qualityChoice.SelectedIndex == 1,
                    "Full-screen quality restores enabled state and shares selected quality");
                check(window.qualityChoice.Items.Count == 2 && window.fullScreenQualityMenu.Items.Count == 2,
                    "Only High quality and Less data are offered in both viewer modes");
                window.SetFullScreen(false);
                // Moving to state "Ended" goes down ApplyQuality's inactive branch and disables
                // all three quality controls.
                info.state = "Ended"; window.Display(new ViewFrame { info = info });
                check(!window.windowQuality.Enabled && !window.qualityChoice.Enabled && !window.fullScreenQuality.Enabled,
                    "Ending the session disables quality changes");
            }
            File.WriteAllText(Path.Combine(output, "PICTURE-QUALITY-CHECKS.txt"),
                string.Join("\r\n", names) + "\r\nUses the shared native quality menu with a simulated host; no remote PC or user window was controlled.\r\n");
            return checks;
        }

        /// <summary>
        /// True only while control is held under exactly the given epoch. Results arriving from an
        /// older epoch therefore do nothing.
        /// </summary>
        public bool HasClipboardControl(string epoch) { return CanControl() && controlEpoch == epoch; }
        /// <summary>
        /// The message is always stored but shown only before the session ends.
        /// </summary>
        public void ClipboardMessage(string text) { clipboardMessage = text; if (!ended) status.Text = text; }
        /// <summary>
        /// Decides whether a key is handled locally as a clipboard shortcut; true means the key
        /// must not be forwarded. Once a down is handled, its key code stays in clipboardKeys, so
        /// repeats and the matching release are swallowed too.
        /// </summary>
        private bool ClipboardKey(int key, bool down, Keys modifiers) {
            if (clipboardKeys.Contains(key)) { if (!down) clipboardKeys.Remove(key); return true; }
            // Only a key-down of V (86) with exactly Ctrl held, with control granted and the
            // picture focused and forwarding, gets past this point.
            if (!down || ClipboardTransfer == null || !CanControl() || !picture.Focused || !picture.ForwardKeys
                || modifiers != Keys.Control || key != 86) return false;
            string[] files = null;
            try { if (key == (int)Keys.V) {
                // Returns false when ClipboardReceived reports true, so the shortcut is not
                // handled here.
                if (ClipboardReceived()) return false;
                files = ReadClipboardFiles();
                if (files == null) {
                    // Text previously copied from the remote computer is not
                    // echoed back. Unsupported non-file clipboards are also
                    // left unchanged and not forwarded.
                    if (TextClipboardTransfer == null) return false;
                    string text = ReadClipboardText();
                    if (text == null) return false;
                    // Recorded before the paste starts so that the later key release is also
                    // consumed.
                    clipboardKeys.Add(key);
                    // Not awaited. StartTextPaste reports its own errors and decides afterwards
                    // whether to queue Ctrl+V.
                    Task paste = StartTextPaste(controlEpoch, text);
                    return true;
                }
            } } catch (Exception e) { ClipboardMessage(e.Message); clipboardKeys.Add(key); return true; }
            clipboardKeys.Add(key);
            // Files were found, so the file transfer runs under the current epoch. The task is not
            // awaited and reports its own failures.
            Task transfer = StartClipboardShortcut(key == (int)Keys.C ? "copy" : "paste", controlEpoch, files);
            return true;
        }
        private async Task StartClipboardShortcut(string kind, string epoch, string[] files) {
            // A completed clipboard callback could otherwise release modifiers
            // while the keyboard handler is still delivering its trigger:
            // the clicks that chose the destination go out first.
            await SendInput();
            // A failure is shown only if control is still held under the same epoch, so errors
            // from a revoked session stay silent.
            try { await ClipboardTransfer(kind, epoch, files).ConfigureAwait(true); }
            catch (Exception e) { if (HasClipboardControl(epoch)) ClipboardMessage(e.Message); }
        }
        internal string ClipboardEpoch {
            // Null whenever control is not currently usable, so callers cannot act on a stale
            // epoch.
            get { return CanControl() ? controlEpoch : null; }
        }
        private void ObserveClipboardOffer(ViewInfo info) {
            // The offer is stored even without control. The handler is called only when control is
            // held, the offer is non-empty, and someone subscribes.
            observedClipboardOffer = info.clipboardOffer;
            if (CanControl() && !string.IsNullOrEmpty(observedClipboardOffer) && ClipboardOffer != null) ClipboardOffer(observedClipboardOffer, controlEpoch);
        }
        /// <summary>
        /// Queues the Ctrl+V sequence from ClipboardRules.Shortcut(86) only if the epoch still
        /// holds, the destination revision matches the one captured before transfer, and the
        /// picture is focused and forwarding. It returns whether the sequence was queued.
        /// </summary>
        internal bool PasteStagedClipboard(string epoch, long revision) {
            if (!HasClipboardControl(epoch) || revision != ClipboardDestinationRevision || !picture.Focused || !picture.ForwardKeys) return false;
            foreach (InputEvent keyEvent in ClipboardRules.Shortcut(86)) Queue(keyEvent);
            return true;
        }
        private async Task StartTextPaste(string epoch, string text) {
            // Delivery means the remote service accepted the text and its
            // Windows clipboard already contains it. Ordinary Ctrl+V then
            // arrives after the transfer rather than racing with it.
            long revision = ClipboardDestinationRevision;
            try { await TextClipboardTransfer(epoch, text).ConfigureAwait(true); }
            catch (Exception e) { if (HasClipboardControl(epoch)) ClipboardMessage(e.Message); return; }
            PasteStagedClipboard(epoch, revision);
        }

        // Verifies typed delivery without owning the clipboard or using the user's desktop.
        internal static void TestTextPaste(Action<bool, string> check) {
            using (var window = new ViewerWindow((Engine)null, null, null))
            using (var bitmap = new Bitmap(96, 54)) {
                CapturedFrame frame = ScreenGrab.Encode(bitmap, "high");
                window.Display(new ViewFrame {
                    info = new ViewInfo { state = "Active", width = 96, height = 54, control = new ControlInfo { allowed = true, epoch = "epoch" } },
                    image = Convert.ToBase64String(frame.Bytes)
                });
                window.Show(); window.picture.Focus(); window.picture.ForwardKeys = true; Application.DoEvents();
                var events = new List<InputEvent>();
                var ready = new TaskCompletionSource<bool>();
                string captured = null;
                // Records batches synchronously, so queued key events are visible as soon as they
                // are sent.
                window.sendInputBatch = delegate(string epoch, InputEvent[] batch) { events.AddRange(batch); return Task.FromResult(0); };
                // Holds delivery open until ready completes, to show that Ctrl+V is not sent
                // before acknowledgement.
                window.TextClipboardTransfer = async delegate(string epoch, string text) { await ready.Task.ConfigureAwait(true); captured = text; };
                Task pending = window.StartTextPaste("epoch", "https://clipboard.example/");
                check(!pending.IsCompleted && !events.Any(e => e.kind == "key" && e.key == 86), "Paste waits until the remote Windows clipboard confirms delivery");
                ready.SetResult(true);
                while (!pending.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
                pending.GetAwaiter().GetResult();
                check(captured == "https://clipboard.example/" && events.Any(e => e.kind == "key" && e.key == 86 && e.down), "Text paste delivers ordinary Ctrl+V after acknowledgement");
                events.Clear(); ready = new TaskCompletionSource<bool>();
                pending = window.StartTextPaste("epoch", "second");
                // Bumping the revision before delivery completes makes the revision captured at
                // the start stale, so no Ctrl+V is queued.
                window.ClipboardDestinationRevision++; ready.SetResult(true);
                while (!pending.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
                pending.GetAwaiter().GetResult();
                check(!events.Any(e => e.kind == "key" && e.key == 86), "Changing destination during text delivery prevents a delayed paste");
                // Stubs every clipboard delegate so that ClipboardKey runs without touching the
                // real clipboard. The null file list sends it down the text path.
                window.ClipboardTransfer = (kind, epoch, paths) => Task.FromResult(0);
                window.ReadClipboardFiles = () => null;
                window.ReadClipboardText = () => "https://clipboard.example/key-path";
                window.ClipboardReceived = () => false;
                window.TextClipboardTransfer = delegate(string epoch, string text) { captured = text; return Task.FromResult(0); };
                check(window.ClipboardKey((int)Keys.V, true, Keys.Control) && captured == "https://clipboard.example/key-path", "Real Ctrl+V handler recognizes copied plain text");
                // The release carries no modifiers but is still consumed, because the down left
                // key 86 in clipboardKeys.
                check(window.ClipboardKey((int)Keys.V, false, Keys.None), "Text paste consumes the matching key release");
                // With ClipboardReceived returning true, the handler returns false at the
                // ClipboardReceived check, before any clipboard is read.
                window.ClipboardReceived = () => true;
                check(!window.ClipboardKey((int)Keys.V, true, Keys.Control), "Text copied from the remote PC is not echoed back");
            }
        }
    }
}
