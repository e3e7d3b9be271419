/*
 * Shows the remote screen, runs the viewer's full-screen mode with a floating toolbar that hides
 * itself, handles the disconnect and reconnect panel, and saves the window placement as JSON. The
 * Initialize methods wire up controls and handlers. SetFullScreen swaps the window chrome and
 * stores the normal bounds and state, which SavePlacement later writes. PositionFullScreenScreens
 * lays out the dock again whenever the size, full-screen state, hidden state or drag position
 * changes. A timer drives TickToolbar, which hides the dock when it is idle and reveals it when
 * the pointer rests on the reveal tab. TestRecovery checks the disconnect, retry and placement
 * paths end to end.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace AldeVel
{
    public sealed partial class ViewerWindow : Form
    {
        /// <summary>
        /// Puts a Screens button in column 4 of the top toolbar and a second one in the full-screen
        /// dock. Both call ShowScreens and pass in the button that was clicked. The shared
        /// screensMenu is disposed when the form closes.
        /// </summary>
        void InitializeDisplayMenu(TableLayoutPanel top)
        {
            screensButton.Text = "Screens";
            screensButton.Dock = DockStyle.Fill;
            screensButton.Margin = new Padding(3, 0, 3, 0);
            AppTheme.Button(screensButton);
            top.Controls.Add(screensButton, 4, 0);
            screensButton.Click += async delegate { await ShowScreens(screensButton); };
            fullScreenScreens.Text = "Screens"; fullScreenScreens.Size = new System.Drawing.Size(120, 36);
            AppTheme.Button(fullScreenScreens);
            fullScreenScreens.Visible = false;
            fullScreenDock.Controls.Add(fullScreenScreens);
            viewerTips.SetToolTip(fullScreenScreens, "Choose a remote screen");
            fullScreenScreens.Click += async delegate { await ShowScreens(fullScreenScreens); };
            FormClosed += delegate { screensMenu.Dispose(); };
        }

        void UpdateDisplayMenu(ViewInfo info)
        {
            // Both Screens buttons are enabled only while an engine exists and the session is
            // "Active". They stay disabled while displaySelecting or displayListing is set.
            screensButton.Enabled = fullScreenScreens.Enabled = engine != null && info.state == "Active" && !displaySelecting && !displayListing;
        }

        /// <summary>
        /// Sets the visibility of the dock and the reveal tab from fullScreen and toolbarHidden. In
        /// full screen it also lays out the eight dock buttons in wrapping rows, scaled for DPI.
        /// Every caller relies on this being safe to call repeatedly.
        /// </summary>
        void PositionFullScreenScreens()
        {
            fullScreenScreens.Visible = fullScreen;
            fullScreenDock.Visible = fullScreen && !toolbarHidden;
            toolbarReveal.Visible = fullScreen && toolbarHidden;
            if (fullScreen)
            {
                // Sizes are designed at 96 DPI and scaled by DeviceDpi/96, never below 1x. At 144
                // DPI, edge is 10*144/96 = 15 and height is 60.
                int scale = Math.Max(96, DeviceDpi), edge = 10 * scale / 96, height = 40 * scale / 96;
                // The dock is at most 970 logical pixels wide and never wider than the picture
                // minus two margins. available is at least 1, so a tiny picture cannot produce
                // zero or negative sizes.
                int available = Math.Max(1, picture.ClientSize.Width - 2 * edge), maximum = Math.Min(available, 970 * scale / 96), y = edge, x = edge;
                Control[] buttons = { toolbarGrip, fullScreenScreens, fullScreenSendKeys, fullScreenQuality, exitFullScreen, fullScreenOptions, toolbarPin, fullScreenDisconnect };
                // Each width matches the button at the same index, so the two arrays must keep the
                // same length and order.
                int[] widths = { 24, 120, 130, 145, 180, 44, 44, 145 };
                for (int i = 0; i < buttons.Length; i++)
                {
                    // Each button is narrowed to fit inside the dock minus its margins, and stays
                    // at least 1 wide.
                    int width = Math.Min(widths[i] * scale / 96, Math.Max(1, maximum - 2 * edge));
                    // A button that would overrun the right margin starts a new row, unless it is
                    // already first in its row. This stops an oversized button from creating empty
                    // rows. Example at 96 DPI with maximum 500: the grip is at x=10, Screens at
                    // 44, Send keys at 174, and Quality at 314 (314+145+10 = 469 ≤ 500). Exit full
                    // screen then needs 469+180+10 > 500, so it wraps to x=10, y=60.
                    if (x > edge && x + width + edge > maximum) { x = edge; y += height + edge; }
                    buttons[i].SetBounds(x, y, width, height);
                    x += width + edge;
                }
                // The dock's height grows to cover every row that was used.
                fullScreenDock.Size = new Size(maximum, y + height + edge);
                // toolbarPosition is a 0–1 fraction of the free horizontal space. 0 is flush left,
                // 1 is flush right and 0.5 is centred. The top always sits at one edge margin.
                fullScreenDock.Location = new Point((int)(Math.Max(0, picture.ClientSize.Width - maximum) * toolbarPosition), edge);
                fullScreenDock.BringToFront();
                // The 140×30 logical reveal tab is centred under the dock and clamped so it stays
                // inside the picture, at the very top.
                toolbarReveal.SetBounds(Math.Max(0, Math.Min(picture.ClientSize.Width - 140 * scale / 96, fullScreenDock.Left + (maximum - 140 * scale / 96) / 2)), 0, 140 * scale / 96, 30 * scale / 96);
                toolbarReveal.BringToFront();
            }
        }

        /// <summary>
        /// Paints decoded tiles onto the displayed bitmap. If there is no bitmap, or its size
        /// differs from info, it builds a new one; otherwise it patches the current one in place.
        /// sequence is recorded only after the tiles were applied without an exception.
        /// </summary>
        internal void DisplayTiles(ViewInfo info, DecodedTiles tiles)
        {
            if (info.state != "Active") throw new IOException("Screen tiles require an active session.");
            var current = picture.Image as Bitmap;
            if (current == null || current.Width != info.width || current.Height != info.height)
            {
                // A new bitmap has no earlier pixels for a partial update to build on, so only a
                // complete set of tiles may create it.
                if (!tiles.Complete) throw new IOException("A complete screen is required before partial updates.");
                // Mono mend: libgdiplus paints nothing of a 24-bpp bitmap drawn unscaled over a double-buffered control.
                var next = new Bitmap(info.width, info.height, mono ? PixelFormat.Format32bppRgb : PixelFormat.Format24bppRgb);
                // If applying fails, the new bitmap is disposed and the old image stays on screen.
                try { tiles.Apply(next); }
                catch { next.Dispose(); throw; }
                // The new image is assigned before the old one is disposed, so the picture never
                // holds a disposed bitmap.
                var previous = picture.Image;
                picture.Image = next;
                if (previous != null) previous.Dispose();
            }
            else
            {
                // Patching changes the displayed bitmap in place, so Invalidate is needed to
                // repaint the changed pixels.
                tiles.Apply(current);
                picture.Invalidate();
            }
            // A frame that throws never reaches this line, so a failed update does not advance
            // sequence.
            sequence = info.sequence;
        }

        /// <summary>
        /// Wires up the pin button, the reveal tab and the drag grip, and starts the timer that
        /// drives auto-hide. A grip drag turns horizontal pointer movement into toolbarPosition.
        /// </summary>
        void InitializeToolbarHiding()
        {
            AppTheme.Button(toolbarPin); DialogDesign.Button(toolbarReveal); toolbarReveal.MinimumSize = Size.Empty;
            toolbarPin.AccessibleName = "Pin full-screen toolbar"; toolbarReveal.AccessibleName = "Show full-screen toolbar";
            fullScreenDock.Controls.Add(toolbarPin); fullScreenDock.Controls.Add(toolbarGrip); picture.Controls.Add(toolbarReveal); toolbarReveal.Visible = false;
            viewerTips.SetToolTip(toolbarGrip, "Drag toolbar left or right");
            // Pinning also reveals the toolbar and saves placement, because toolbarPinned is
            // stored in the placement file.
            toolbarPin.Click += delegate { toolbarPinned = !toolbarPinned; UpdateToolbarPin(); RevealToolbar(); SavePlacement(); };
            toolbarReveal.Click += delegate { RevealToolbar(); };
            // Only a left-button press starts a drag. The pointer X and dock left are recorded as
            // the drag origin before the grip captures the mouse.
            toolbarGrip.MouseDown += delegate(object sender, MouseEventArgs e) { if (e.Button != MouseButtons.Left) return; ReleaseViewerInput(); toolbarDragging = true; toolbarDragStart = Cursor.Position.X; toolbarDragLeft = fullScreenDock.Left; toolbarGrip.Capture = true; };
            // The new position is (starting left + pointer movement) divided by the free width,
            // clamped to 0–1. Example: free width 400, dock starting at 100, pointer moved +100
            // gives 200/400 = 0.5. When the dock fills the width, free is 0 and the position is
            // set to 0.5 instead of dividing.
            toolbarGrip.MouseMove += delegate { if (!toolbarDragging) return; int available = Math.Max(0, picture.ClientSize.Width - fullScreenDock.Width); toolbarPosition = available == 0 ? .5 : Math.Max(0, Math.Min(1, (toolbarDragLeft + Cursor.Position.X - toolbarDragStart) / (double)available)); PositionFullScreenScreens(); };
            // Releasing the grip stamps the last-use time, so the hide delay starts afresh, and
            // saves the new position.
            toolbarGrip.MouseUp += delegate { toolbarDragging = false; toolbarGrip.Capture = false; toolbarLastUse = DateTime.UtcNow; SavePlacement(); };
            // Losing capture also ends the drag, but it does not save the position.
            toolbarGrip.MouseCaptureChanged += delegate { toolbarDragging = false; toolbarLastUse = DateTime.UtcNow; };
            toolbarTimer.Tick += delegate { TickToolbar(); }; toolbarTimer.Start();
            FormClosed += delegate { toolbarTimer.Dispose(); }; UpdateToolbarPin();
        }
        /// <summary>
        /// Shows the pin state through colour, with cyan meaning pinned. The accessible name and
        /// tooltip describe what the next click will do.
        /// </summary>
        void UpdateToolbarPin()
        {
            toolbarPin.Text = ""; toolbarPin.ForeColor = toolbarPinned ? System.Drawing.Color.Cyan : AppTheme.Muted;
            toolbarPin.AccessibleName = toolbarPinned ? "Unpin toolbar (currently pinned)" : "Pin toolbar (currently auto-hide)"; toolbarPin.Invalidate();
            viewerTips.SetToolTip(toolbarPin, toolbarPinned ? "Unpin to hide toolbar automatically" : "Pin toolbar to keep it visible");
        }
        /// <summary>
        /// Clears the hover stamp and sets last use to now, so the 2.5 s hide countdown restarts.
        /// </summary>
        void RevealToolbar() { toolbarHidden = false; toolbarHover = DateTime.MinValue; toolbarLastUse = DateTime.UtcNow; PositionFullScreenScreens(); }
        void TickToolbar() { TickToolbarAt(DateTime.UtcNow, Cursor.Position); }
        /// <summary>
        /// The time and pointer are parameters, so the logic can run with any clock; TickToolbar
        /// supplies the current values.
        /// </summary>
        void TickToolbarAt(DateTime now, Point pointer)
        {
            if (!fullScreen) return;
            bool menuOpen = sessionMenu.Visible || sendKeysMenu.Visible || screensMenu.Visible || fullScreenQualityMenu.Visible;
            bool underPointer = fullScreenDock.Visible && fullScreenDock.RectangleToScreen(fullScreenDock.ClientRectangle).Contains(pointer);
            // A pinned toolbar, a drag, an open menu, a display listing or the pointer over the
            // dock all count as use. Each keeps the toolbar shown and restarts the idle clock.
            if (toolbarPinned || toolbarDragging || menuOpen || displayListing || underPointer) { toolbarLastUse = now; return; }
            if (toolbarHidden)
            {
                // Revealing needs the window to have focus and the pointer to stay on the reveal
                // tab for 250 ms. If the first tick stamps hover at 0 ms, a tick at 260 ms reveals
                // the toolbar. Moving off the tab resets the stamp.
                if (ContainsFocus && toolbarReveal.RectangleToScreen(toolbarReveal.ClientRectangle).Contains(pointer))
                {
                    if (toolbarHover == DateTime.MinValue) toolbarHover = now;
                    if ((now - toolbarHover).TotalMilliseconds >= 250) RevealToolbar();
                }
                else toolbarHover = DateTime.MinValue;
            }
            else if ((now - toolbarLastUse).TotalSeconds >= 2.5)
            {
                // Reached only after 2.5 s since last use, with none of the conditions above
                // holding.
                toolbarHidden = true; PositionFullScreenScreens();
            }
        }
        internal bool IsFullScreen { get { return fullScreen; } }

        /// <summary>
        /// Adds the Full screen button in column 5 and builds the dock inside the picture with its
        /// buttons. It sets up a quality menu that mirrors qualityChoice and sends F11/Esc handling
        /// through HandleLocalViewerKey.
        /// </summary>
        void InitializeFullScreen(TableLayoutPanel top)
        {
            viewerToolbar = top;
            fullScreenButton.Text = "Full screen"; fullScreenButton.AccessibleName = "Full screen (F11)"; fullScreenButton.Dock = DockStyle.Fill; fullScreenButton.Margin = new Padding(3, 0, 3, 0);
            AppTheme.Button(fullScreenButton);
            top.Controls.Add(fullScreenButton, 5, 0);
            fullScreenButton.Click += delegate { SetFullScreen(true); };
            exitFullScreen.Text = "Exit full screen"; exitFullScreen.AccessibleName = "Exit full screen"; exitFullScreen.Size = new System.Drawing.Size(200, 36);
            AppTheme.Button(exitFullScreen, true); exitFullScreen.Visible = false;
            fullScreenDock.Size = new System.Drawing.Size(344, 52); fullScreenDock.Visible = false;
            picture.Controls.Add(fullScreenDock);
            fullScreenDock.Controls.Add(exitFullScreen);
            viewerTips.SetToolTip(exitFullScreen, "Exit full screen (F11 or Esc)");
            exitFullScreen.Click += delegate { SetFullScreen(false); };
            foreach (var button in new[] { fullScreenSendKeys, fullScreenQuality, fullScreenOptions, fullScreenDisconnect })
            {
                AppTheme.Button(button);
                // ThemeButton instances get the extra ConsoleDesign styling on top of the AppTheme
                // styling.
                if (button is ThemeButton) ConsoleDesign.Button(button);
                fullScreenDock.Controls.Add(button);
            }
            fullScreenSendKeys.Text = "Send keys"; fullScreenQuality.Text = "Quality"; fullScreenDisconnect.Text = "Disconnect"; fullScreenOptions.Text = "...";
            fullScreenSendKeys.AccessibleName = "Send keys to remote PC"; fullScreenQuality.AccessibleName = "Remote screen quality"; fullScreenDisconnect.AccessibleName = "Disconnect and close viewer";
            viewerTips.SetToolTip(fullScreenSendKeys, "Send a keyboard shortcut to the remote PC"); viewerTips.SetToolTip(fullScreenQuality, "Choose High quality or Less data"); viewerTips.SetToolTip(fullScreenDisconnect, "Disconnect and close this viewer");
            fullScreenSendKeys.Click += delegate { sendKeysMenu.Show(fullScreenSendKeys, new Point(0, fullScreenSendKeys.Height + 5)); };
            fullScreenOptions.AccessibleName = "Session menu"; viewerTips.SetToolTip(fullScreenOptions, "Session options");
            fullScreenOptions.Click += delegate { sessionMenu.Show(fullScreenOptions, new Point(fullScreenOptions.Width, fullScreenOptions.Height + 6), ToolStripDropDownDirection.BelowLeft); };
            fullScreenDisconnect.Click += delegate { Close(); };
            fullScreenQualityMenu.Renderer = new NightMenuRenderer();
            fullScreenQualityMenu.Font = new System.Drawing.Font("Segoe UI", 10F);
            fullScreenQualityMenu.ShowImageMargin = false;
            fullScreenQualityMenu.ShowCheckMargin = true;
            // There are exactly two items: index 0 is "High quality" and index 1 is "Less data".
            // choice is copied on each pass, so every item's handler carries its own index.
            for (int index = 0; index < 2; index++)
            {
                int choice = index;
                var item = new ToolStripMenuItem(choice == 0 ? "High quality" : "Less data");
                item.Click += new QualityChoiceClick { window = this, index = choice }.OnClick;
                fullScreenQualityMenu.Items.Add(item);
            }
            // Each time the menu opens, its check marks and enabled state are copied from
            // qualityChoice, so it matches the main selector. This relies on the items sitting at
            // indices 0 and 1.
            fullScreenQualityMenu.Opening += delegate
            {
                ReleaseViewerInput();
                for (int index = 0; index < 2; index++)
                {
                    var item = (ToolStripMenuItem)fullScreenQualityMenu.Items[index];
                    item.Checked = qualityChoice.SelectedIndex == index;
                    item.Enabled = qualityChoice.Enabled;
                }
            };
            fullScreenQuality.Click += delegate { fullScreenQualityMenu.Show(fullScreenQuality, new Point(0, fullScreenQuality.Height + 5)); };
            FormClosed += delegate { fullScreenQualityMenu.Dispose(); };
            InitializeToolbarHiding();
            // Keys from the picture (LocalKey), from the form's KeyUp and from ProcessCmdKey all
            // reach the same handler. KeyPreview lets the form see key events before child
            // controls do.
            picture.LocalKey = HandleLocalViewerKey; KeyPreview = true;
            // A release is swallowed only when HandleLocalViewerKey had latched that key on its
            // press.
            KeyUp += delegate(object sender, KeyEventArgs e) { if (HandleLocalViewerKey((int)e.KeyCode, false)) { e.Handled = true; e.SuppressKeyPress = true; } };
            // Latched keys are cleared when the window loses activation, because their key-up may
            // never arrive here.
            Deactivate += delegate { localShortcutKeys.Clear(); };
            Resize += delegate { if (fullScreen) PositionFullScreenScreens(); };
        }

        /// <summary>
        /// Key 122 is Keys.F11, which toggles full screen. Key 27 is Keys.Escape, which only leaves
        /// full screen. Each is added to localShortcutKeys on its first key-down, so auto-repeat
        /// returns true without toggling again. A key-up returns true only if it removes a latched
        /// key.
        /// </summary>
        internal bool HandleLocalViewerKey(int key, bool down)
        {
            if (!down) return localShortcutKeys.Remove(key);
            if (localShortcutKeys.Contains(key)) return true;
            if (key == 122 || (key == 27 && fullScreen))
            {
                localShortcutKeys.Add(key);
                SetFullScreen(key == 122 ? !fullScreen : false); return true;
            }
            return false;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // keyData carries modifier flags in its upper bits. Masking with 0xffff keeps only the
            // key code, so for example Shift+F11 also toggles.
            if (HandleLocalViewerKey((int)keyData & 0xffff, true)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Does nothing when the state is unchanged. Otherwise it closes all four menus and
        /// releases viewer input before switching the chrome.
        /// </summary>
        internal void SetFullScreen(bool value)
        {
            if (fullScreen == value) return;
            sessionMenu.Close(); sendKeysMenu.Close(); screensMenu.Close(); fullScreenQualityMenu.Close(); ReleaseViewerInput();
            // Layout stays suspended until the finally block, which resumes it and repositions the
            // dock even if a step throws.
            SuspendLayout();
            if (viewerFooter != null) viewerFooter.Visible = !value;
            try
            {
                if (value)
                {
                    var area = Screen.FromControl(this).Bounds;
                    // RestoreBounds is used when the window is not Normal, so windowBounds always
                    // holds the normal-window rectangle. SavePlacement writes this while in full
                    // screen.
                    previousWindowState = WindowState;
                    windowBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                    previousMinimum = MinimumSize;
                    fullScreen = true;
                    // The minimum size is cleared and the state forced to Normal so the later
                    // Bounds assignment applies. Bounds then covers the whole monitor, not only
                    // its working area.
                    MinimumSize = Size.Empty;
                    WindowState = FormWindowState.Normal;
                    FormBorderStyle = FormBorderStyle.None;
                    viewerToolbar.Visible = false;
                    status.Visible = false;
                    Bounds = area;
                    toolbarHidden = false; toolbarLastUse = DateTime.UtcNow;
                    exitFullScreen.Visible = true;
                    PositionFullScreenScreens();
                }
                else
                {
                    // fullScreen is cleared first so that PositionFullScreenScreens hides the dock
                    // and the reveal tab.
                    fullScreen = false;
                    PositionFullScreenScreens();
                    exitFullScreen.Visible = false;
                    FormBorderStyle = FormBorderStyle.Sizable;
                    viewerToolbar.Visible = true;
                    status.Visible = true;
                    MinimumSize = previousMinimum;
                    // The window is set to Normal, given the saved bounds, and then given its
                    // earlier state. A window that was maximized returns maximized with the right
                    // restore bounds.
                    WindowState = FormWindowState.Normal;
                    Bounds = windowBounds;
                    WindowState = previousWindowState;
                }
            }
            finally { ResumeLayout(true); PositionFullScreenScreens(); }
            picture.Focus();
            // Keyboard forwarding is turned back on only when CanControl allows it.
            if (CanControl()) picture.ForwardKeys = true;
            UpdatePermission();
        }

        /// <summary>
        /// The placement file is the given path, or else viewer-window.json under Engine.Root when
        /// an engine exists. Otherwise it is null, which turns off saving and restoring. The method
        /// also builds the centred disconnect card, restores placement, and saves placement when
        /// the form closes.
        /// </summary>
        void InitializeRecovery(string path)
        {
            placementFile = path ?? (engine == null ? null : Path.Combine(Engine.Root, "viewer-window.json"));
            disconnectPanel.Dock = DockStyle.Fill;
            disconnectPanel.BackColor = AppTheme.Canvas;
            disconnectPanel.Visible = false;
            picture.Controls.Add(disconnectPanel);
            var card = new TableLayoutPanel { Size = new Size(600, 250), ColumnCount = 1, RowCount = 3, Padding = new Padding(24), BackColor = AppTheme.Surface };
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            card.Controls.Add(new Label { Text = "You've been disconnected", Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 18, FontStyle.Bold), ForeColor = AppTheme.Ink }, 0, 0);
            disconnectReason.Dock = DockStyle.Fill;
            disconnectReason.ForeColor = AppTheme.Muted;
            disconnectReason.AutoEllipsis = true;
            card.Controls.Add(disconnectReason, 0, 1);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            reconnectButton.Text = "Reconnect";
            reconnectButton.Size = new Size(160, 38);
            AppTheme.Button(reconnectButton, true);
            actions.Controls.Add(reconnectButton);
            var close = new ThemeButton { Text = "Close viewer", Size = new Size(160, 38) };
            AppTheme.Button(close);
            close.Click += delegate { Close(); };
            actions.Controls.Add(close);
            card.Controls.Add(actions, 0, 2);
            disconnectPanel.Controls.Add(card);
            // The card is re-centred on every resize. It is clamped at 0, so on a small panel it
            // pins to the top-left instead of moving off screen.
            disconnectPanel.Resize += delegate { card.Location = new Point(Math.Max(0, (disconnectPanel.ClientSize.Width - card.Width) / 2), Math.Max(0, (disconnectPanel.ClientSize.Height - card.Height) / 2)); };
            reconnectButton.Click += async delegate { await RetryConnection(); };
            RestorePlacement();
            FormClosing += delegate { SavePlacement(); };
        }

        /// <summary>
        /// Clears the image and passes a synthetic "Ended" ViewInfo through the control, chrome,
        /// quality and display-menu updaters, so all of them disable. It then shows the reason in
        /// the status bar and on the card.
        /// </summary>
        void ShowDisconnected(string reason)
        {
            ClearImage();
            var endedInfo = new ViewInfo { state = "Ended" };
            ApplyControl(endedInfo); UpdateViewerChrome(endedInfo); ApplyQuality(endedInfo); UpdateDisplayMenu(endedInfo); viewerSendFile.Enabled = false;
            status.Text = reason;
            disconnectReason.Text = reason + "\r\nReconnect to request a new session with this PC.";
            disconnectPanel.Visible = true;
            disconnectPanel.BringToFront();
            // Reconnect stays disabled while a retry is running or when no Reconnect delegate is
            // set.
            reconnectButton.Enabled = !reconnecting && Reconnect != null;
            if (fullScreen) PositionFullScreenScreens();
        }

        /// <summary>
        /// Clamps the size between a 1010×420 minimum and the area's size, then moves the position
        /// so the whole rectangle lies in the area. Example: (-30000, -30000, 1900, 1200) in a
        /// 1280×720 area becomes (0, 0, 1280, 720). If the area is smaller than the minimum, the
        /// area's size wins.
        /// </summary>
        internal static Rectangle FitPlacement(Rectangle bounds, Rectangle area)
        {
            int width = Math.Min(Math.Max(1010, bounds.Width), area.Width), height = Math.Min(Math.Max(420, bounds.Height), area.Height);
            return new Rectangle(Math.Max(area.Left, Math.Min(bounds.X, area.Right - width)), Math.Max(area.Top, Math.Min(bounds.Y, area.Bottom - height)), width, height);
        }
        void RestorePlacement()
        {
            if (placementFile == null) return;
            try
            {
                // A missing file, or one larger than 4096 bytes, is ignored before it is parsed.
                if (!File.Exists(placementFile) || new FileInfo(placementFile).Length > 4096) return;
                var placement = new JavaScriptSerializer().Deserialize<ViewerPlacement>(File.ReadAllText(placementFile));
                // Rejects sizes outside 1–32768 and coordinates beyond ±100000. The cast to long
                // keeps Math.Abs from overflowing on int.MinValue.
                if (placement == null || placement.Width < 1 || placement.Height < 1 || placement.Width > 32768 || placement.Height > 32768 || Math.Abs((long)placement.X) > 100000 || Math.Abs((long)placement.Y) > 100000) return;
                // A NaN or infinite position falls back to centred (0.5); any other value is
                // clamped to 0–1.
                toolbarPinned = placement.ToolbarPinned; toolbarPosition = double.IsNaN(placement.ToolbarPosition) || double.IsInfinity(placement.ToolbarPosition) ? .5 : Math.Max(0, Math.Min(1, placement.ToolbarPosition)); UpdateToolbarPin();
                var saved = new Rectangle(placement.X, placement.Y, placement.Width, placement.Height);
                // The monitor is chosen from the saved rectangle. The minimum size is capped at
                // that monitor's working area so the window can still fit a small screen.
                Rectangle area = Screen.FromRectangle(saved).WorkingArea;
                MinimumSize = new Size(Math.Min(1010, area.Width), Math.Min(420, area.Height));
                // The start position must be Manual for the assigned Bounds to be kept when the
                // form is shown.
                StartPosition = FormStartPosition.Manual;
                Bounds = FitPlacement(saved, area);
                // Maximizing happens after Bounds is set, so the fitted rectangle becomes the
                // restore bounds.
                if (placement.Maximized) WindowState = FormWindowState.Maximized;
            }
            catch (Exception exception) { SessionLog.Write("viewer placement", exception.Message); }
        }

        void SavePlacement()
        {
            if (placementFile == null) return;
            try
            {
                // In full screen, the normal bounds and state saved on entry are written instead
                // of the monitor-sized window. Otherwise RestoreBounds stands in when the window
                // is not Normal.
                Rectangle normal = fullScreen ? windowBounds : (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds);
                FormWindowState state = fullScreen ? previousWindowState : WindowState;
                if (normal.Width < 1 || normal.Height < 1) return;
                // Creates the target directory first, so the first save works.
                Directory.CreateDirectory(Path.GetDirectoryName(placementFile));
                File.WriteAllText(placementFile, new JavaScriptSerializer().Serialize(new ViewerPlacement { X = normal.X, Y = normal.Y, Width = normal.Width, Height = normal.Height, Maximized = state == FormWindowState.Maximized, ToolbarPinned = toolbarPinned, ToolbarPosition = toolbarPosition }));
            }
            catch (Exception exception) { SessionLog.Write("viewer placement", exception.Message); }
        }

        /// <summary>
        /// Runs the recovery checks against a real form. Each passing check adds to count, and a
        /// failing one throws with its name. It saves a screenshot and RESULT.txt in output and
        /// returns the number of checks passed.
        /// </summary>
        public static int TestRecovery(string output)
        {
            int count = 0;
            Action<bool, string> check = delegate(bool pass, string name)
            {
                if (!pass) throw new Exception("Viewer recovery: " + name);
                count++;
            };
            Directory.CreateDirectory(output);
            string file = Path.Combine(output, "placement.json");
            if (File.Exists(file)) File.Delete(file);
            Rectangle area, desired;
            using (var form = new ViewerWindow(null, null, file))
            {
                form.Show();
                Application.DoEvents();
                area = Screen.FromControl(form).WorkingArea;
                // Sets the desired bounds through FitPlacement, so they already satisfy the same
                // clamping the restore applies.
                form.Bounds = FitPlacement(new Rectangle(area.Left + 50, area.Top + 60, 1100, 710), area);
                desired = form.Bounds;
                int reconnect = 0;
                var retry = new TaskCompletionSource<ViewInfo>();
                // The fake Reconnect counts its calls and returns a task that stays pending until
                // retry is completed.
                form.Reconnect = delegate { reconnect++; return retry.Task; };
                form.Display(new ViewFrame { info = new ViewInfo { state = "Ended", error = "Connection lost" } });
                Application.DoEvents();
                check(form.disconnectPanel.Visible && form.reconnectButton.Enabled && !form.HasImage && !form.CanControl(), "Disconnect offers retry without control or stale pixels");
                // The duplicate is awaited synchronously while the first retry is still pending.
                // The check expects it to return without a second Reconnect call.
                var pendingRetry = form.RetryConnection(); var duplicate = form.RetryConnection();
                duplicate.GetAwaiter().GetResult();
                check(reconnect == 1 && !form.reconnectButton.Enabled, "Only one reconnect attempt at a time");
                retry.SetResult(new ViewInfo { state = "Connecting", peer = "Test PC" });
                // Pumps the message loop while the first retry finishes, then surfaces any
                // exception it raised.
                while (!pendingRetry.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); }
                pendingRetry.GetAwaiter().GetResult();
                form.timer.Stop();
                check(!form.disconnectPanel.Visible && !form.CanControl(), "Reconnect waits for fresh permission and frames");
                // A Reconnect that throws should leave the disconnect panel up, with the error
                // text and Reconnect enabled.
                form.Reconnect = delegate { throw new IOException("PC is offline"); };
                form.Display(new ViewFrame { info = new ViewInfo { state = "Ended" } });
                form.RetryConnection().GetAwaiter().GetResult();
                check(form.disconnectPanel.Visible && form.reconnectButton.Enabled && form.disconnectReason.Text.Contains("offline"), "Failed retry remains actionable");
                // The form is closed while still in full screen, so the saved placement must come
                // from the bounds stored on entering full screen.
                form.SetFullScreen(true); Application.DoEvents();
                form.Display(new ViewFrame { info = new ViewInfo { state = "Ended" } });
                check(form.disconnectPanel.Visible, "Disconnect warning visible in full screen");
                using (var picture = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(picture, new Rectangle(Point.Empty, picture.Size));
                    picture.Save(Path.Combine(output, "disconnected.png"));
                }
                form.Close();
            }
            // Reopening with the same file should restore exactly the bounds set before full
            // screen, in normal mode.
            using (var form = new ViewerWindow(null, null, file))
            {
                form.Show();
                Application.DoEvents();
                check(form.Bounds == desired && !form.IsFullScreen, "Reopen restores window bounds saved before full screen");
                form.Close();
            }
            Rectangle offscreen = FitPlacement(new Rectangle(-30000, -30000, 1900, 1200), new Rectangle(0, 0, 1280, 720));
            check(new Rectangle(0, 0, 1280, 720).Contains(offscreen), "Removed monitor falls back inside working area");
            // With unparsable JSON, RestorePlacement logs the error and returns, and the check
            // expects the start position to remain CenterScreen.
            File.WriteAllText(file, "invalid json");
            using (var form = new ViewerWindow(null, null, file))
                check(form.StartPosition == FormStartPosition.CenterScreen, "Corrupt settings use default position");
            File.WriteAllText(Path.Combine(output, "RESULT.txt"), count + " viewer recovery checks passed");
            return count;
        }
    }
}
