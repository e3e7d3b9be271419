/*
 * Adds a remote-keys feature to the viewer window, along with self-tests for that feature, for the
 * remote cursor and for the window chrome. A "Send keys" menu builds key-chord batches, or a
 * single Ctrl+Alt+Delete request, and sends them through the same queue and SendInput path as live
 * input. A native keyboard hook sends Windows shortcuts through ShortcutRouting so they reach the
 * remote PC while the viewer has focus and control. A mouse hook records clicks outside the
 * viewer, and the next hook callback turns them into a release of held viewer input. The hooks are
 * installed only when the window is first shown with an engine, and they are disposed when the
 * form closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AldeVel
{
public sealed partial class ViewerWindow : Form
{
    /// <summary>
    /// Drives a viewer that has no engine through Display and ApplyRemoteCursorAt, and throws on
    /// the first failed check. A full pass writes the count of passed checks to cursor-result.txt.
    /// </summary>
    public static void TestRemoteCursor(string output)
    {
        Directory.CreateDirectory(output);
        int checks = 0;
        // Each passing check increments the counter, so the written count equals the number of
        // checks reached.
        Action<bool, string> check = delegate(bool ok, string what) { if (!ok) throw new InvalidOperationException(what); checks++; };
        using (var window = new ViewerWindow((Engine)null, null, null))
        {
            window.CreateControl();
            window.PerformLayout();
            var info = new ViewInfo { state = "Active", width = 640, height = 360, sequence = 1, cursor = "text", control = new ControlInfo { allowed = true, epoch = "test" } };
            window.Display(new ViewFrame { info = info }, new Bitmap(640, 360)); window.PerformLayout();
            // Samples the centre of the picture box, so the point lies inside the 640 by 360
            // remote image.
            var client = new Point(window.picture.Width / 2, window.picture.Height / 2);
            check(window.matchRemoteCursor.Checked && window.sessionMenu.Items.Contains(window.matchRemoteCursor), "Cursor option present and on by default");
            window.ApplyRemoteCursorAt(client, true); check(window.picture.Cursor == Cursors.IBeam, "New default matches remote text cursor");
            window.matchRemoteCursor.Checked = false; window.ApplyRemoteCursorAt(client, true); check(window.picture.Cursor == Cursors.Arrow, "Explicit opt-out retains local arrow");
            window.matchRemoteCursor.Checked = true; window.ApplyRemoteCursorAt(client, true); check(window.picture.Cursor == Cursors.IBeam, "Text shape applied with active control");
            // Display is called without a bitmap, so only the metadata changes; the cursor must
            // still follow the new shape.
            info.cursor = "hand"; window.Display(new ViewFrame { info = info }); window.ApplyRemoteCursorAt(client, true); check(window.picture.Cursor == Cursors.Hand, "Metadata-only frame changes cursor");
            window.ApplyRemoteCursorAt(new Point(-1, -1), true); check(window.picture.Cursor == Cursors.Arrow, "Outside remote image uses local arrow");
            window.ApplyRemoteCursorAt(client, false); check(window.picture.Cursor == Cursors.Arrow, "Unfocused viewer uses local arrow");
            info.cursor = null; window.Display(new ViewFrame { info = info }); window.ApplyRemoteCursorAt(client, true); check(window.picture.Cursor == Cursors.Arrow, "Old sender falls back");
            info.cursor = "custom-invalid"; window.Display(new ViewFrame { info = info }); window.ApplyRemoteCursorAt(client, true); check(window.picture.Cursor == Cursors.Arrow, "Unknown shape falls back");
            // An empty ControlInfo means the session is view only, so the local arrow comes back
            // even though the remote shape is text.
            info.cursor = "text"; info.control = new ControlInfo(); window.Display(new ViewFrame { info = info }); window.ApplyRemoteCursorAt(client, true); check(window.picture.Cursor == Cursors.Arrow, "View only restores local pointer");
            // Both offered frames share sequence 2. The second one carries no bytes, so it must
            // update the pending cursor while keeping the first frame's single pixel byte.
            window.OfferNewestFrame(new BinaryViewFrame { Info = new ViewInfo { state = "Active", sequence = 2, cursor = "hand" }, Bytes = new byte[] { 1 } });
            window.OfferNewestFrame(new BinaryViewFrame { Info = new ViewInfo { state = "Active", sequence = 2, cursor = "text" }, Bytes = new byte[0] });
            check(window.waitingFrame.Info.cursor == "text" && window.waitingFrame.Bytes.Length == 1, "Cursor update preserves pending pixels");
            // Clears any pending frame before showing an ended session, so the ended state alone
            // must restore the arrow.
            window.ResetFrameInbox(); window.Display(new ViewFrame { info = new ViewInfo { state = "Ended" } });
            check(window.picture.Cursor == Cursors.Arrow, "Disconnect clears pointer");
            // An empty capture rectangle lies outside every display, so sampling must fall back to
            // the arrow name.
            check(RemoteCursor.Sample(Rectangle.Empty) == "arrow", "Capture outside shared display falls back");
        }
        File.WriteAllText(Path.Combine(output, "cursor-result.txt"), "Passed " + checks + " cursor checks.");
    }

    /// <summary>
    /// Renders a synthetic desktop, shows it through the viewer and walks the header, toolbar,
    /// menus, full-screen dock and disconnect states. It saves preview PNGs and a result file, and
    /// returns the number of passed checks.
    /// </summary>
    public static int TestViewerChrome(string output)
    {
        Directory.CreateDirectory(output);
        int checks = 0;
        Action<bool, string> check = delegate(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException(name);
            checks++;
        };
        using (var window = new ViewerWindow((Engine)null, null, null))
        using (var pixels = new Bitmap(1600, 900))
        {
            using (var drawing = Graphics.FromImage(pixels))
            using (var background = new LinearGradientBrush(new Rectangle(0, 0, 1600, 900), Color.FromArgb(12, 61, 112), Color.FromArgb(4, 20, 47), 35F))
            using (var h1 = new Font("Segoe UI", 18F))
            {
                drawing.FillRectangle(background, 0, 0, 1600, 900);
                using (var content = new SolidBrush(Color.FromArgb(19, 33, 48)))
                    drawing.FillRectangle(content, 300, 145, 1000, 570);
                drawing.DrawString("File Explorer", h1, Brushes.White, 330, 168);
                drawing.DrawString("Home     >     Documents", h1, Brushes.LightSteelBlue, 330, 230);
                drawing.DrawLine(Pens.SlateGray, 330, 285, 1270, 285);
                drawing.DrawString("Name                                      Date modified             Type", h1, Brushes.LightSteelBlue, 350, 310);
                drawing.DrawString("Documents\n\nPictures\n\nProjects", h1, Brushes.White, 380, 370);
                drawing.DrawString("Windows desktop", h1, Brushes.LightSteelBlue, 30, 840);
            }
            // Encodes the fixture at high quality, so the frame follows the same base64 image path
            // as a live session.
            var frame = ScreenGrab.Encode(pixels, "high");
            var info = new ViewInfo { state = "Active", peer = "Home PC", peerId = "fixture", transport = "relay", width = frame.Width, height = frame.Height, sequence = 1, control = new ControlInfo { allowed = true, epoch = "fixture" } };
            // Stubs the transfer callbacks so that menu clicks can be counted without a real file
            // dialog.
            int sends = 0; window.SendFile = () => sends++;
            window.OpenTransfers = () => { };
            window.Display(new ViewFrame { info = info, image = Convert.ToBase64String(frame.Bytes) });
            window.ClientSize = new Size(1280, 800); window.Show(); Application.DoEvents();
            check(window.viewerPeer.Text == "Home PC" && window.routeBadge.Text == "Relay" && window.viewerPeer.Connected, "Header displays actual session state");
            check(window.stopControl.Visible && !window.requestControl.Visible && window.status.Text == "Connected securely", "One control badge and quiet status");
            // Records the toolbar button bounds and counts status text changes, so that repeated
            // identical frames can be shown to cause no layout shift or flicker.
            Rectangle sessionBounds = window.sessionButton.Bounds; int quietChanges = 0; window.status.TextChanged += delegate { quietChanges++; };
            for (int i = 0; i < 30; i++) window.Display(new ViewFrame { info = info });
            check(window.sessionButton.Bounds == sessionBounds && quietChanges == 0, "Repeated frames leave toolbar and status stable");
            window.Preview(Path.Combine(output, "viewer-connected.png"));
            window.Show(); Application.DoEvents();
            window.sessionButton.PerformClick(); Application.DoEvents();
            check(window.sessionMenu.Visible && window.sessionSend.Enabled, "Session menu opens and exposes enabled file action");
            using (var captured = new Bitmap(window.Width, window.Height))
            using (var menu = new Bitmap(window.sessionMenu.Width, window.sessionMenu.Height))
            {
                window.DrawToBitmap(captured, new Rectangle(0, 0, window.Width, window.Height));
                window.sessionMenu.DrawToBitmap(menu, new Rectangle(Point.Empty, menu.Size));
                // The session menu is its own popup, so the window capture leaves it out. Its
                // screen location is shifted by the window position so that it lands in
                // window-relative coordinates on the composite.
                using (var overlay = Graphics.FromImage(captured)) { var location = window.sessionMenu.Location; location.Offset(-window.Left, -window.Top); overlay.DrawImageUnscaled(menu, location); }
                captured.Save(Path.Combine(output, "viewer-session-menu.png"));
            }
            window.sessionMenu.Close();
            window.sessionSend.PerformClick();
            check(sends == 1, "Send file menu invokes existing transfer action exactly once");
            // Shrinks to the narrowest tested width and uses a very long peer name. Each toolbar
            // control must still lie fully inside its parent's client area.
            window.ClientSize = new Size(1140, 600);
            info.peer = "A very long remote PC name that must not push controls off the window";
            window.Display(new ViewFrame { info = info }); Application.DoEvents();
            foreach (Control control in new Control[] { window.sendKeysButton, window.screensButton, window.fullScreenButton, window.sessionButton, window.windowQuality })
                check(control.Visible && control.Parent.ClientRectangle.Contains(control.Bounds), "Control fits minimum width: " + control.Name);
            window.Preview(Path.Combine(output, "viewer-narrow.png"));
            window.Show(); window.SetFullScreen(true); Application.DoEvents();
            check(!window.viewerToolbar.Visible && !window.viewerFooter.Visible && window.exitFullScreen.Visible, "Full screen hides chrome and retains exit control");
            foreach (Control control in new Control[] { window.fullScreenScreens, window.fullScreenSendKeys, window.fullScreenQuality, window.fullScreenDisconnect, window.exitFullScreen, window.fullScreenOptions })
                check(control.Visible && window.fullScreenDock.ClientRectangle.Contains(control.Bounds), "Full-screen action fits dock: " + control.Text);
            check(window.viewerFooter.Controls.Count == 1, "Footer contains only status, without clipboard button");
            window.Preview(Path.Combine(output, "viewer-fullscreen.png"));
            window.Show(); window.fullScreenOptions.PerformClick(); Application.DoEvents();
            check(window.sessionMenu.Visible && window.sessionMenu.SourceControl == window.fullScreenOptions, "Full-screen options opens the existing session menu");
            // Backdates the last toolbar use by 10 seconds and passes a pointer far outside the
            // window, so that only the open menu can keep the toolbar visible.
            window.toolbarLastUse = DateTime.UtcNow.AddSeconds(-10);
            window.TickToolbarAt(DateTime.UtcNow, new Point(-9999, -9999));
            check(!window.toolbarHidden, "Open menu prevents hiding");
            window.sessionMenu.Close(); window.toolbarLastUse = DateTime.UtcNow.AddSeconds(-10);
            window.TickToolbarAt(DateTime.UtcNow, new Point(-9999, -9999));
            check(window.toolbarHidden && window.toolbarReveal.Visible && !window.fullScreenDock.Visible, "Idle toolbar hides and leaves reveal tab");
            window.toolbarReveal.PerformClick();
            check(!window.toolbarHidden && window.fullScreenDock.Visible, "Tab restores toolbar");
            // Pinning must override the same idle condition that hid the toolbar a moment earlier.
            // The second click at 131 unpins it again before the drag checks.
            window.toolbarPin.PerformClick(); window.toolbarLastUse = DateTime.UtcNow.AddSeconds(-10);
            window.TickToolbarAt(DateTime.UtcNow, new Point(-9999, -9999));
            check(!window.toolbarHidden && window.toolbarPinned, "Pinned toolbar stays visible");
            window.toolbarPin.PerformClick();
            // Tries both ends and the middle of the drag range. At 0.0 and at 1.0 the dock must
            // still lie between 0 and the picture width.
            foreach (double position in new double[] { 0.0, 1.0, 0.5 })
            {
                window.toolbarPosition = position; window.PositionFullScreenScreens();
                check(window.fullScreenDock.Left >= 0 && window.fullScreenDock.Right <= window.picture.Width, "Dragged toolbar remains on screen");
            }
            window.SetFullScreen(false); check(!window.sessionMenu.Visible, "Changing full-screen mode dismisses the session menu");
            check(window.viewerToolbar.Visible && window.viewerFooter.Visible, "Leaving full screen restores chrome");
            info.control = new ControlInfo(); window.Display(new ViewFrame { info = info });
            check(window.requestControl.Visible && window.requestControl.Enabled && !window.stopControl.Visible, "View-only session can request control");
            // A control request still pending must keep the stop badge visible, relabelled as a
            // cancel action.
            info.control = new ControlInfo { requested = "fixture" }; window.Display(new ViewFrame { info = info });
            check(window.stopControl.Visible && window.stopControl.Enabled && window.stopControl.Text == "Cancel request", "Pending request retains cancellation");
            window.Display(new ViewFrame { info = new ViewInfo { state = "Ended", error = "Test connection ended" } });
            check(!window.viewerPeer.Connected && window.routeBadge.Text == "Offline" && !window.sessionSend.Enabled && window.disconnectPanel.Visible, "Disconnected state disables actions and shows reconnect panel");
            window.Preview(Path.Combine(output, "viewer-disconnected.png"));
        }
        File.WriteAllText(Path.Combine(output, "chrome-result.txt"), "Passed " + checks + " viewer checks.");
        return checks;
    }

    /// <summary>
    /// Reads the host's Windows-key capability from the last chrome info. Missing info or control
    /// data counts as unsupported.
    /// </summary>
    bool SupportsWindowsKeys() { return chromeInfo != null && chromeInfo.control != null && chromeInfo.control.windowsKeys; }

    /// <summary>
    /// Builds the Send keys menu. Item 0 is Ctrl+Alt+Delete, item 1 is a separator, and the
    /// shortcuts start at index 2, an order that UpdateSendKeys relies on.
    /// </summary>
    void InitializeSendKeys(TableLayoutPanel top)
    {
        top.Controls.Add(sendKeysButton, 5, 0);
        sendKeysButton.Text = "Send keys";
        AppTheme.Button(sendKeysButton, false, false);
        sendKeysMenu.Renderer = new NightMenuRenderer();
        sendKeysMenu.Font = new Font("Segoe UI", 10F); sendKeysMenu.ShowImageMargin = false; sendKeysMenu.ShowItemToolTips = true;
        var secure = new ToolStripMenuItem("Ctrl+Alt+Delete — Windows security") { Enabled = false };
        // BeginInvoke posts the request to the message queue, so SendSecureAttention runs after
        // the click handler has returned.
        secure.Click += (s, e) => { var epoch = controlEpoch; BeginInvoke(new Action(() => SendSecureAttention())); };
        sendKeysMenu.Items.Add(secure); sendKeysMenu.Items.Add(new ToolStripSeparator());
        for (int i = 0; i < shortcutNames.Length; i++)
        {
            // Copies the loop index into a local, so each click handler keeps its own shortcut
            // index.
            int choice = i; var item = new ToolStripMenuItem(shortcutNames[i]);
            item.Click += (s, e) => SendShortcut(choice);
            sendKeysMenu.Items.Add(item);
        }
        sendKeysButton.Click += (s, e) => sendKeysMenu.Show(sendKeysButton, new Point(0, sendKeysButton.Height + 5));
        // Releases held viewer input before the menu opens, then refreshes which items are enabled
        // for the current control state.
        sendKeysMenu.Opening += (s, e) => { ReleaseViewerInput(); UpdateSendKeys(); };
        FormClosed += (s, e) => sendKeysMenu.Dispose();
        UpdateSendKeys();
    }
    bool SupportsSecureAttention() { return chromeInfo != null && chromeInfo.control != null && chromeInfo.control.secureAttention; }
    /// <summary>
    /// Sends the secure-attention request as one dedicated "sas" event, not as injected keys. After
    /// each request, further requests are ignored for 3 seconds, and UpdateSendKeys keeps item 0
    /// disabled for that time.
    /// </summary>
    void SendSecureAttention()
    {
        if (DateTime.UtcNow < nextSecureAttention || !CanControl() || fileDragBusy || sendInputBatch == null || !SupportsSecureAttention()) return;
        nextSecureAttention = DateTime.UtcNow.AddSeconds(3);
        SessionLog.Write("viewer shortcut queued", "Ctrl+Alt+Delete");
        // Drops queued events and held mouse buttons and stops key forwarding, so that the sas
        // event is the only thing in the batch.
        queued.Clear(); mouseHeld.Clear(); picture.ForwardKeys = false;
        queued.Add(new InputEvent { kind = "sas" });
        // The task is not awaited, so the menu handler returns at once.
        Task ignored = SendInput();
    }

    /// <summary>
    /// Syncs the toolbar button, the full-screen button and each menu item with the current control
    /// state and host capabilities.
    /// </summary>
    void UpdateSendKeys()
    {
        sendKeysButton.Enabled = CanControl() && !fileDragBusy;
        fullScreenSendKeys.Enabled = sendKeysButton.Enabled;
        if (sendKeysMenu.Items.Count > 0)
        {
            // The item also needs host support and an expired throttle window. After a request, it
            // stays disabled until the menu is next refreshed after 3 seconds.
            sendKeysMenu.Items[0].Enabled = sendKeysButton.Enabled && SupportsSecureAttention() && DateTime.UtcNow >= nextSecureAttention;
            sendKeysMenu.Items[0].ToolTipText = SupportsSecureAttention() ? "Open Windows security on the remote PC" : "Requires the updated installed host with Windows sign-in access enabled and Windows policy allowing software Ctrl+Alt+Delete.";
        }
        // The count guard skips items not yet added. Shortcut i sits at menu index i + 2, after
        // the Ctrl+Alt+Delete item and the separator.
        for (int i = 0; i < shortcutNames.Length && sendKeysMenu.Items.Count > i + 2; i++)
        {
            var item = sendKeysMenu.Items[i + 2];
            // Shortcuts from index 3 onward need the host's Windows-key support, so they stay
            // disabled against older hosts.
            bool windows = i >= 3;
            item.Enabled = sendKeysButton.Enabled && (!windows || SupportsWindowsKeys());
            item.ToolTipText = windows && !SupportsWindowsKeys() ? "Update the remote PC to enable Windows-key shortcuts." : i == 6 ? "Locks the remote PC. Windows sign-in access is needed to control its sign-in screen." : "Send to the remote PC";
        }
    }

    /// <summary>
    /// Checks the index, the control state and, for indexes 3 and up, Windows-key support, and does
    /// nothing if any check fails. It then queues a release event, the chord's key-downs in order
    /// and the key-ups in reverse. For example, a three-key chord becomes 1 + 3 + 3 = 7 events, so
    /// the first key pressed is the last released.
    /// </summary>
    void SendShortcut(int choice)
    {
        if (choice < 0 || choice >= shortcutKeys.Length || !CanControl() || fileDragBusy || sendInputBatch == null) return;
        if (choice >= 3 && !SupportsWindowsKeys()) return;
        var batch = new List<InputEvent> { new InputEvent { kind = "release" } };
        foreach (int key in shortcutKeys[choice]) batch.Add(new InputEvent { kind = "key", key = key, down = true });
        for (int i = shortcutKeys[choice].Length - 1; i >= 0; i--) batch.Add(new InputEvent { kind = "key", key = shortcutKeys[choice][i] });
        SessionLog.Write("viewer shortcut queued", shortcutNames[choice]);
        // Clears pending input and stops forwarding so that no partly typed keys mix with the
        // chord.
        queued.Clear(); mouseHeld.Clear(); picture.ForwardKeys = false;
        // Bumps the clipboard destination revision whenever a shortcut is sent.
        ClipboardDestinationRevision++;
        queued.AddRange(batch); Task ignored = SendInput();
    }

    /// <summary>
    /// Uses a stub batch sender to record each shortcut's events. It checks that every event is
    /// valid, that every key pressed is released, and that the final event is a key-up. The gating
    /// of Ctrl+Alt+Delete, Windows keys and view-only sessions is checked too.
    /// </summary>
    public static int TestSendKeys(string output)
    {
        int checks = 0; Action<bool, string> check = (ok, name) => { if (!ok) throw new InvalidOperationException(name); checks++; };
        using (var window = new ViewerWindow((Engine)null, null, null))
        using (var image = new Bitmap(40, 40))
        {
            window.picture.Image = (Bitmap)image.Clone();
            // Sets the view and control-epoch state that the send path checks. Clearing the epoch
            // later makes the session view only.
            window.viewActive = true; window.controlEpoch = "one";
            window.chromeInfo = new ViewInfo { control = new ControlInfo { windowsKeys = true } };
            var batches = new List<InputEvent[]>(); var sent = new List<InputEvent>();
            // The stub records events synchronously and reports success, so each check can read
            // `sent` right after a call.
            window.sendInputBatch = (epoch, events) => { sent.AddRange(events); return Task.FromResult(true); };
            for (int i = 0; i < shortcutKeys.Length; i++)
            {
                sent.Clear(); window.SendShortcut(i);
                check(sent.Count == shortcutKeys[i].Length * 2 + 1, "Complete chord sent");
                var held = new HashSet<int>();
                foreach (var ev in sent)
                {
                    check(InputRules.Valid(ev), "Valid event");
                    // Adds key-downs to the held set and removes key-ups, so an empty set at the
                    // end means the chord left no key held.
                    if (ev.kind == "key") { if (ev.down) held.Add(ev.key); else held.Remove(ev.key); }
                }
                batches.Add(sent.ToArray()); check(held.Count == 0 && sent[0].kind == "release" && sent[sent.Count - 1].kind == "key" && !sent[sent.Count - 1].down, "Modifiers released");
            }
            window.Show(); Application.DoEvents(); window.UpdateSendKeys();
            window.sendKeysButton.PerformClick(); Application.DoEvents();
            sent.Clear();
            // Clicks the first shortcut item, at index 2, through the real menu. The check then
            // looks for that chord's key-down in what was sent.
            window.sendKeysMenu.Items[2].PerformClick(); window.sendKeysMenu.Close(); Application.DoEvents();
            check(sent.Exists(e => e.kind == "key" && e.key == 27 && e.down), "Actual menu click sends Task Manager chord after closing");
            window.Hide();
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "shortcut-batches.json"), new JavaScriptSerializer().Serialize(batches));
            sent.Clear();
            // Secure attention is not yet supported at this point, so the call must send nothing.
            window.SendSecureAttention(); check(sent.Count == 0, "Unsupported peer cannot receive SAS");
            window.chromeInfo.control.secureAttention = true;
            window.SendSecureAttention(); check(sent.Count == 1 && sent[0].kind == "sas", "SAS uses dedicated request not injected keys");
            window.chromeInfo.control.secureAttention = false;
            sent.Clear(); window.chromeInfo.control.windowsKeys = false; window.SendShortcut(3); check(sent.Count == 0, "Old peers reject Windows shortcuts locally");
            // A null epoch makes the session view only, so even shortcut 0 is rejected.
            window.controlEpoch = null; window.SendShortcut(0); check(sent.Count == 0, "View only cannot send shortcuts");
            window.UpdateSendKeys(); check(!window.sendKeysButton.Enabled && !window.sendKeysMenu.Items[0].Enabled, "Unavailable actions disabled");
        }
        return checks;
    }

    /// <summary>
    /// The on/off choice for remote Windows shortcuts is stored as "true" or "false" text under the
    /// engine root.
    /// </summary>
    string ShortcutSetting { get { return Path.Combine(Engine.Root, "viewer-shortcuts.txt"); } }
    void InitializeWindowsShortcuts()
    {
        // Before any shell key reaches the picture box, outstanding outside clicks are consumed.
        // The key is treated as local only while the routing holds a local modifier.
        picture.LocalShellKeys = delegate { ConsumeLocalClick(); return shortcutRouting.HasLocalModifier; };
        picture.HandleCreated += (s, e) => localClicks.SetTarget(picture.Handle);
        // Any saved text other than "false" turns the option on. A missing or unreadable file
        // leaves the default, and read errors are ignored.
        if (engine != null) { try { if (File.Exists(ShortcutSetting)) remoteWindowsShortcuts.Checked = File.ReadAllText(ShortcutSetting).Trim() != "false"; } catch { } }
        remoteWindowsShortcuts.ToolTipText = "While the remote screen has focus and control is active. Ctrl+Shift+F12 still stops control locally.";
        sessionMenu.Items.Add(remoteWindowsShortcuts);
        remoteWindowsShortcuts.CheckedChanged += (s, e) =>
        {
            ReleaseViewerInput();
            // The setting is saved only while the item is enabled. The failure path below disables
            // the item before clearing its check, so the forced off state is not saved.
            if (engine != null && remoteWindowsShortcuts.Enabled) { try { File.WriteAllText(ShortcutSetting, remoteWindowsShortcuts.Checked ? "true" : "false"); } catch (Exception ex) { status.Text = "Could not save shortcut setting: " + ex.Message; } }
        };
        Shown += (s, e) =>
        {
            // Hooks are installed only for a real engine. Tests with a null engine skip them.
            if (engine == null) return;
            try
            {
                localClicks.SetTarget(picture.Handle);
                localClickHook = new ViewerLocalClickHook(localClicks.Observe);
                // If installing either hook throws, the option is disabled and turned off, and the
                // error is shown in the status text.
                shortcutHook = new ViewerKeyboardHook(RouteWindowsShortcut);
            }
            catch (Exception ex) { remoteWindowsShortcuts.Enabled = false; remoteWindowsShortcuts.Checked = false; status.Text = "Windows shortcut capture unavailable: " + ex.Message; }
        };
        // Disposes both hooks on close and clears the fields, so a later close handler cannot
        // dispose them twice.
        FormClosed += (s, e) =>
        {
            if (shortcutHook != null) { shortcutHook.Dispose(); shortcutHook = null; }
            if (localClickHook != null) { localClickHook.Dispose(); localClickHook = null; }
        };
    }
    /// <summary>
    /// Take reports any clicks outside the viewer recorded since the last call, then clears them.
    /// Several clicks yield one release.
    /// </summary>
    void ConsumeLocalClick() { if (localClicks.Take()) ObserveLocalClick(false); }
    /// <summary>
    /// Releases held viewer input after a local click, but not for clicks on the remote picture,
    /// while forwarding is off, or during file or remote drags. The flag stays set during the
    /// release and is cleared in finally, even if the release throws.
    /// </summary>
    void ObserveLocalClick(bool remotePicture)
    {
        if (remotePicture || IsDisposed || !picture.ForwardKeys || fileDragBusy || remoteDragPending) return;
        shortcutHookDispatch = true;
        try { ReleaseViewerInput(); }
        finally { shortcutHookDispatch = false; }
    }
    /// <summary>
    /// Called by the native keyboard hook. It first turns pending outside clicks into a release,
    /// then lets ShortcutRouting decide whether the key is captured. A true result suppresses the
    /// key locally, and captured keys are queued with the hook-dispatch flag set.
    /// </summary>
    bool RouteWindowsShortcut(int key, bool down, bool injected)
    {
        ConsumeLocalClick();
        // Capture needs all of these at once: the option checked, no drag in progress, control
        // granted, the picture focused and forwarding, and this form in the foreground.
        bool active = remoteWindowsShortcuts.Checked && !IsDisposed && !fileDragBusy && !remoteDragPending && CanControl() && picture.Focused && picture.ForwardKeys && ViewerKeyboardHook.GetForegroundWindow() == Handle;
        return shortcutRouting.Route(key, down, injected, active, SupportsWindowsKeys(), (k, d) =>
        {
            shortcutHookDispatch = true;
            try { Queue(new InputEvent { kind = "key", key = k, down = d }); }
            finally { shortcutHookDispatch = false; }
        });
    }
    /// <summary>
    /// Checks ShortcutRouting without real input. A true result from Route means the key was
    /// consumed locally, and the `sent` list shows what was passed on to the remote PC.
    /// </summary>
    internal static void TestShortcutRouting(Action<bool, string> check)
    {
        var route = new ShortcutRouting(); var sent = new List<string>();
        Action<int, bool> record = (key, down) => sent.Add(key + ":" + down);
        check(route.Route(91, true, false, true, true, record) && route.Route(91, false, false, true, true, record) && sent.Count == 2, "Windows key pair is sent once and suppressed locally");
        sent.Clear(); check(route.Route(164, true, false, true, true, record) && !route.Route(9, true, false, true, true, record) && route.Route(164, false, false, true, true, record) && sent.Count == 2, "Alt is captured while Tab retains the focused input path");
        sent.Clear(); check(!route.Route(91, true, false, false, true, record) && !route.Route(91, false, false, false, true, record) && sent.Count == 0, "Unfocused, disabled and view-only input remains local");
        // After Release, a key still down at focus loss is owned by the router. Its later key-up
        // is swallowed, so no stray release goes into a new control grant.
        route.Route(92, true, false, true, true, record); route.Release(); sent.Clear();
        check(route.Route(92, false, false, true, true, record) && sent.Count == 0, "Focus loss consumes owned release without sending into a new grant");
        check(!route.Route(91, true, true, true, true, record) && sent.Count == 0, "Injected input is not recaptured");
        check(!route.Route(91, true, false, true, false, record) && !route.Route(91, false, false, true, false, record), "Unsupported peer leaves Windows keys local");
        // The first press happens while inactive, so the router never owns that key. Its later
        // events stay local even after capture becomes active.
        route.Route(18, true, false, false, true, record); check(!route.Route(18, true, false, true, true, record) && !route.Route(18, false, false, true, true, record), "Modifier pressed outside viewer remains local after focus changes");
        check(!route.Route(123, true, false, true, true, record) && !route.Route(122, true, false, true, true, record), "Emergency stop and full-screen keys are not captured by shell hook");
        // Installs and disposes a real hook whose callback always returns false, so no input is
        // captured during the test.
        using (var hook = new ViewerKeyboardHook((key, down, injected) => false)) check(true, "Native keyboard hook installs and disposes without capturing input");
        var observer = new ViewerLocalClickHook(target => { });
        // Probe must succeed even though the calling thread blocks without pumping messages. After
        // disposal the observer's loop must have stopped.
        using (observer) check(observer.Probe(), "Mouse observer services its queue while caller UI thread waits without pumping");
        check(!observer.IsAlive, "Mouse observer stops its message loop when disposed");
        var boundary = new LocalClickBoundary();
        // A click on the target handle is the remote picture, so nothing is recorded. Clicks on
        // two other handles then merge into one Take that succeeds once.
        boundary.SetTarget(new IntPtr(123)); boundary.Observe(new IntPtr(123)); check(!boundary.Take(), "Remote picture click does not mark local input boundary");
        boundary.Observe(new IntPtr(456)); boundary.Observe(new IntPtr(789)); check(boundary.Take() && !boundary.Take(), "Outside clicks atomically coalesce and are consumed once");
    }
}

}
