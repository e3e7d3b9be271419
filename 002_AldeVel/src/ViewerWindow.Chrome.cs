/*
 * Builds and refreshes the viewer window's chrome: the top toolbar, the session menu, the footer
 * status bar, a small information dialog and the pointer shape over the remote picture.
 * InitializeViewerChrome runs once to lay out the toolbar and wire the menu handlers, then ends by
 * calling UpdateViewerChromeControl. After that, UpdateViewerChromeControl follows the control
 * state in controlEpoch, controlPending and viewActive, while UpdateViewerChrome follows each
 * incoming ViewInfo. UpdateViewerChrome caches the latest info and peer name, which
 * ShowConnectionDetails later reads. ApplyRemoteCursor is called from both kinds of update and
 * from picture mouse and focus events, so the pointer choice stays current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace AldeVel
{
    public sealed partial class ViewerWindow : Form
    {
        private readonly ViewerPeerLabel viewerPeer = new ViewerPeerLabel();
        private readonly Label routeBadge = new Label();
        private readonly Button windowQuality = new Button();
        private readonly ViewerGlyphButton sessionButton = ViewerGlyphButton.Dots();
        private readonly ContextMenuStrip sessionMenu = new ContextMenuStrip();
        private readonly ToolTip viewerTips = new ToolTip();
        private readonly ToolStripMenuItem sessionSend = new ToolStripMenuItem("Send file...");
        private Panel viewerFooter;
        /// <summary>
        /// Latest ViewInfo given to UpdateViewerChrome; it stays null until the first update, and
        /// ShowConnectionDetails substitutes an empty ViewInfo in that case.
        /// </summary>
        private ViewInfo chromeInfo;
        /// <summary>
        /// Holds the last non-blank peer name; "PC" is shown until an update supplies one.
        /// </summary>
        private string chromePeerName = "PC";
        public Action OpenTransfers;
        private readonly ToolStripMenuItem matchRemoteCursor = new ToolStripMenuItem("Use local cursor for remote PC");
        private string remoteCursorShape = "arrow";
        private readonly Button sendKeysButton = new Button();
        private readonly ContextMenuStrip sendKeysMenu = new ContextMenuStrip();
        /// <summary>
        /// Display names for the send-keys shortcuts. Entry i belongs to row i of shortcutKeys, so
        /// both arrays must keep the same order and length.
        /// </summary>
        private static readonly string[] shortcutNames = { "Ctrl+Shift+Esc — Task Manager", "Alt+Tab — switch windows", "Alt+F4 — close window",
            "Windows — Start menu", "Windows+D — show desktop", "Windows+E — File Explorer", "Windows+L — lock" };
        /// <summary>
        /// Key codes for each shortcut, one row per name in shortcutNames, listed in the order
        /// given.
        /// </summary>
        private static readonly int[][] shortcutKeys = { new[] { 17, 16, 27 }, new[] { 18, 9 }, new[] { 18, 115 },
            new[] { 91 }, new[] { 91, 68 }, new[] { 91, 69 }, new[] { 91, 76 } };
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real time.
        /// </summary>
        private DateTime nextSecureAttention = DateTime.MinValue;
        private readonly LocalClickBoundary localClicks = new LocalClickBoundary();
        private readonly ShortcutRouting shortcutRouting = new ShortcutRouting();
        private ViewerKeyboardHook shortcutHook;
        private ViewerLocalClickHook localClickHook;
        private bool shortcutHookDispatch;
        private readonly ToolStripMenuItem remoteWindowsShortcuts = new ToolStripMenuItem("Send Windows keys to remote PC");
        private readonly Button screensButton = new Button();
        private readonly Button fullScreenScreens = new Button();
        private readonly ContextMenuStrip screensMenu = new ContextMenuStrip();
        private bool displaySelecting;
        private bool displayListing;
        private bool fullScreen;
        private Rectangle windowBounds;
        private FormWindowState previousWindowState;
        private Size previousMinimum;
        private Control viewerToolbar;
        private readonly Button fullScreenButton = new Button();
        private readonly Button exitFullScreen = new Button();
        private readonly Button fullScreenSendKeys = new Button();
        private readonly Button fullScreenQuality = new Button();
        private readonly Button fullScreenDisconnect = new Button();
        private readonly Button fullScreenOptions = new Button();
        private readonly ContextMenuStrip fullScreenQualityMenu = new ContextMenuStrip();
        private readonly ViewerFloatingBar fullScreenDock = new ViewerFloatingBar();
        private readonly Button toolbarPin = new Button();
        private readonly Button toolbarReveal = new Button();
        private readonly Label toolbarGrip = new Label();
        private readonly Timer toolbarTimer = new Timer { Interval = 100 };
        private bool toolbarPinned;
        private bool toolbarHidden;
        private bool toolbarDragging;
        private int toolbarDragStart;
        private int toolbarDragLeft;
        private double toolbarPosition = .5;
        private DateTime toolbarLastUse = DateTime.UtcNow;
        private DateTime toolbarHover = DateTime.MinValue;
        private readonly HashSet<int> localShortcutKeys = new HashSet<int>();
        public Func<Task<ViewInfo>> Reconnect;
        private readonly Panel disconnectPanel = new Panel();
        private readonly Label disconnectReason = new Label();
        private readonly Button reconnectButton = new ThemeButton();
        private bool reconnecting;
        private string placementFile;
        internal Func<string, string[], Task> DropFileOffer;
        internal Func<Action> CopiedFileDrag;
        private readonly Label dragFiles = new Label();
        private Point dragOrigin;
        private bool fileDropBusy;
        private bool fileDragBusy;
        internal Func<string, Func<Task>, Func<bool>, Task<Action>> RequestFileDrag;
        /// <summary>
        /// Defaults to LeftButtonDown; being an internal delegate, it can be swapped to report the
        /// button state another way.
        /// </summary>
        internal Func<bool> FileDragButtonDown = LeftButtonDown;
        private bool remoteDragPending;
        private bool dragCancelled;
        private string remoteDragEpoch;
        private Task remoteDragCancelTask;
        private System.Threading.Timer responsivenessTimer;
        private int uiProbePending;
        private bool frameReading;
        private int frameGeneration;
        private BinaryViewFrame waitingFrame;
        internal Func<long, Task<BinaryViewFrame>> ReadFrameOverride;
        internal Func<BinaryViewFrame, Task> BeforeDecodeOverride;
        private readonly RemotePictureBox picture = new RemotePictureBox();
        private readonly Label status = new Label();
        private readonly Timer timer = new Timer();
        private readonly Engine engine;
        private readonly Action closed;
        private bool pulling;
        private bool ended;
        private long sequence;
        private string loggedTransport;
        private readonly Button requestControl = new Button();
        private readonly Button stopControl = new Button();
        /// <summary>
        /// A 16 ms interval gives roughly 60 ticks per second.
        /// </summary>
        private readonly Timer inputTimer = new Timer { Interval = 16 };
        private readonly List<InputEvent> queued = new List<InputEvent>();
        private readonly HashSet<int> mouseHeld = new HashSet<int>();
        private Func<string, InputEvent[], Task> sendInputBatch;
        private string controlEpoch;
        private string blockedEpoch;
        private string controlMessage;
        private string lastLoggedControl;
        private bool localControlFailure;
        private bool controlPending;
        private bool controlBusy;
        private bool inputBusy;
        private bool controlStopping;
        private bool viewActive;
        private Point lastPoint;
        private readonly ComboBox qualityChoice = new ComboBox();
        private bool qualityBusy;
        private string expectedQuality;
        private Func<string, Task<ViewInfo>> changePictureQuality;
        public Action SendFile;
        private readonly Button viewerSendFile = new Button();
        public Func<string, string, string[], Task> ClipboardTransfer;
        private readonly HashSet<int> clipboardKeys = new HashSet<int>();
        private string clipboardMessage;
        internal Func<string[]> ReadClipboardFiles;
        internal Func<bool> ClipboardReceived;
        public Action ClipboardActivated;
        public Action<string, string> ClipboardOffer;
        private string observedClipboardOffer;
        internal long ClipboardDestinationRevision;
        public Func<string, string, Task> TextClipboardTransfer;
        internal Func<string> ReadClipboardText;
        /// <summary>
        /// Binds ole32's ReleaseStgMedium under the local name ReleaseDragMedium; the STGMEDIUM is
        /// passed by reference.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "ReleaseStgMedium")]
        private static extern void ReleaseDragMedium(ref System.Runtime.InteropServices.ComTypes.STGMEDIUM medium);
        private void InitializeViewerChrome(TableLayoutPanel top, Button disconnect)
        {
            // Layout stays suspended while the table is rebuilt from empty and resumes at the end
            // with ResumeLayout(true), so the grid is only laid out once.
            top.SuspendLayout();
            top.Controls.Clear();
            top.ColumnStyles.Clear();
            top.ColumnCount = 10;
            top.Height = 80;
            top.Padding = new Padding(16, 18, 16, 18);
            top.BackColor = ConsoleDesign.Bottom;
            // Ten columns with fixed widths of 130, 150 and 60, then one percent column that takes
            // the leftover width, then fixed widths of 110, 120, 140, 130, 44 and 132. Columns 3
            // and 5 get no control in this method.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            foreach (int width in new[] { 150, 60 }) top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (int width in new[] { 110, 120, 140, 130, 44, 132 }) top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
            top.ColumnCount = 10;
            top.RowStyles.Clear();
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            viewerPeer.Dock = DockStyle.Fill;
            viewerPeer.Margin = new Padding(0, 0, 12, 0);
            top.Controls.Add(viewerPeer, 0, 0);
            Panel controlPanel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0) };
            top.Controls.Add(controlPanel, 1, 0);
            // Both control buttons fill the same panel and overlap. UpdateViewerChromeControl
            // shows only one of them and brings it to the front.
            foreach (Button button in new[] { requestControl, stopControl })
            {
                button.Dock = DockStyle.Fill;
                button.Margin = Padding.Empty;
                button.Font = new Font("Segoe UI", 9F);
                controlPanel.Controls.Add(button);
            }
            stopControl.Text = "Control enabled";
            requestControl.Text = "Request control";
            viewerTips.SetToolTip(stopControl, "Stop mouse and keyboard control (Ctrl+Shift+F12)");
            viewerTips.SetToolTip(requestControl, "Request mouse and keyboard control");
            routeBadge.Dock = DockStyle.Fill;
            routeBadge.Margin = new Padding(0, 0, 12, 0);
            routeBadge.TextAlign = ContentAlignment.MiddleCenter;
            routeBadge.Font = new Font("Segoe UI", 9F);
            routeBadge.ForeColor = AppTheme.Muted;
            routeBadge.BackColor = ConsoleDesign.Bottom;
            routeBadge.Text = "Waiting";
            top.Controls.Add(routeBadge, 2, 0);
            screensButton.Text = "Screens";
            screensButton.Margin = new Padding(0, 0, 8, 0);
            top.Controls.Add(screensButton, 4, 0);
            qualityChoice.Visible = false;
            DialogDesign.Button(windowQuality);
            windowQuality.Text = "Quality";
            windowQuality.Margin = new Padding(0, 4, 8, 4);
            // Copies the hidden combo box's enabled state once, at this point.
            windowQuality.Enabled = qualityChoice.Enabled;
            top.Controls.Add(windowQuality, 6, 0);
            // Two Click handlers run in subscription order: first the quality menu opens just
            // below the button, then MonoMenuSource is called with that menu and button.
            windowQuality.Click += (s, e) => fullScreenQualityMenu.Show(windowQuality, new Point(0, windowQuality.Height + 5));
            windowQuality.Click += (s, e) => MonoMenuSource(fullScreenQualityMenu, windowQuality);
            viewerTips.SetToolTip(windowQuality, "Choose High quality or Less data");
            fullScreenButton.Text = "Full screen";
            fullScreenButton.Margin = new Padding(0, 0, 8, 0);
            top.Controls.Add(fullScreenButton, 7, 0);
            viewerTips.SetToolTip(fullScreenButton, "Full screen (F11)");
            sessionButton.Dock = DockStyle.Fill;
            sessionButton.Margin = new Padding(0, 0, 8, 0);
            sessionButton.AccessibleName = "Session menu";
            top.Controls.Add(sessionButton, 8, 0);
            viewerTips.SetToolTip(sessionButton, "Session options");
            disconnect.Text = "Disconnect";
            disconnect.Margin = Padding.Empty;
            top.Controls.Add(disconnect, 9, 0);
            disconnect.AccessibleName = "Disconnect viewer";
            viewerTips.SetToolTip(disconnect, "Disconnect and close this viewer");
            InitializeSendKeys(top);
            foreach (Button actionButton in new[] { requestControl, stopControl, sendKeysButton }) DialogDesign.Button(actionButton);
            sendKeysButton.Margin = new Padding(0, 4, 8, 4);
            top.ResumeLayout(true);
            // viewerSendFile is never shown. Its Enabled flag serves as the send-file
            // availability, mirrored into the session menu item and its text.
            viewerSendFile.Visible = false;
            viewerSendFile.EnabledChanged += (s, e) => sessionSend.Enabled = viewerSendFile.Enabled;
            sessionMenu.Renderer = new NightMenuRenderer();
            sessionMenu.Font = new Font("Segoe UI", 10F);
            sessionMenu.ShowImageMargin = false;
            sessionMenu.ShowCheckMargin = true;
            sessionMenu.Padding = new Padding(5);
            ToolStripMenuItem files = new ToolStripMenuItem("File transfers");
            // Each menu action calls ReleaseViewerInput before opening anything. Sending also
            // checks viewerSendFile.Enabled and a non-null SendFile, so a missing handler makes
            // the click do nothing.
            sessionSend.Click += (s, e) => { ReleaseViewerInput(); if (viewerSendFile.Enabled && SendFile != null) SendFile(); };
            files.DropDownItems.Add(sessionSend);
            files.DropDownItems.Add(new ToolStripMenuItem("Transfer progress", null, (s, e) => { ReleaseViewerInput(); if (OpenTransfers != null) OpenTransfers(); }));
            // The clipboard help text depends on controlEpoch: while it is null, the dialog only
            // tells the user to request control.
            ToolStripMenuItem clipboard = new ToolStripMenuItem("Clipboard", null, (s, e) => ShowViewerInformation("Clipboard", controlEpoch == null ? "Request mouse and keyboard control to use shared copying and pasting." : "Copy text or files, then paste at the destination. Files transfer when you paste.\r\n\r\nYou can also drag files into or out of the windowed viewer."));
            sessionMenu.Items.Add(files);
            sessionMenu.Items.Add(clipboard);
            sessionMenu.Items.Add(new ToolStripMenuItem("Connection details", null, (s, e) => ShowConnectionDetails()));
            ToolStripMenuItem zoom = new ToolStripMenuItem("Zoom");
            ToolStripMenuItem fit = new ToolStripMenuItem("Fit to window");
            ToolStripMenuItem actual = new ToolStripMenuItem("Actual size (100%) — pan with scrollbars");
            fit.Click += (s, e) => { ReleaseViewerInput(); picture.ActualSize = false; };
            actual.Click += (s, e) => { ReleaseViewerInput(); picture.ActualSize = true; };
            zoom.DropDownItems.Add(fit); zoom.DropDownItems.Add(actual);
            sessionMenu.Items.Add(zoom);
            // Runs on every opening, so the check suffix tracks picture.ActualSize even when it
            // changed elsewhere. Exactly one of the two zoom items carries the mark.
            sessionMenu.Opening += (s, e) =>
            {
                fit.Text = "Fit to window" + (!picture.ActualSize ? " ✓" : "");
                actual.Text = "Actual size (100%) — pan with scrollbars" + (picture.ActualSize ? " ✓" : "");
            };
            // Starting a pan in the picture releases viewer input, just like the menu actions
            // above.
            picture.PanStarted = ReleaseViewerInput;
            InitializeWindowsShortcuts();
            InitializeRemoteCursor();
            // Only items already in the menu get this padding, including the cursor item just
            // added by InitializeRemoteCursor. Items added later keep the default padding.
            foreach (ToolStripItem item in sessionMenu.Items) item.Padding = new Padding(12, 8, 16, 8);
            // A second Opening handler that runs alongside the zoom one and relabels the send item
            // from the current availability.
            sessionMenu.Opening += (s, e) =>
            {
                sessionSend.Text = viewerSendFile.Enabled ? "Send a file to this PC..." : "Send a file (not available for this PC)";
            };
            // Anchoring at the button's bottom-right corner with BelowLeft lines the menu's right
            // edge up with the button, 6 pixels below it.
            sessionButton.Click += (s, e) => sessionMenu.Show(sessionButton, new Point(sessionButton.Width, sessionButton.Height + 6), ToolStripDropDownDirection.BelowLeft);
            screensMenu.Renderer = new NightMenuRenderer();
            screensMenu.Font = new Font("Segoe UI", 10F);
            viewerFooter = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = AppTheme.Navy };
            // Moves status out of the form and into a 34-pixel footer docked at the bottom.
            Controls.Remove(status);
            Controls.Add(viewerFooter);
            status.Dock = DockStyle.Fill;
            status.Font = new Font("Segoe UI", 9F);
            status.Padding = new Padding(16, 0, 8, 0);
            viewerFooter.Controls.Add(status);
            // Draws a one-pixel border line along the footer's top edge.
            viewerFooter.Paint += (s, e) => { using (Pen pen = new Pen(AppTheme.Border)) e.Graphics.DrawLine(pen, 0, 0, viewerFooter.Width, 0); };
            // These objects are disposed explicitly when the form closes.
            FormClosed += (s, e) =>
            {
                viewerTips.Dispose();
                sessionMenu.Dispose();
                viewerSendFile.Dispose();
                qualityChoice.Dispose();
            };
            // Syncs the control buttons and cursor with the initial state once the chrome exists.
            UpdateViewerChromeControl();
        }
        private void UpdateViewerChromeControl()
        {
            // Refreshes the cursor and send-keys state first, then picks one of three button
            // states. With controlPending set, the stop button shows "Cancel request". With a
            // controlEpoch but nothing pending, it shows "Control enabled". With neither, the
            // request button shows "Request control" when viewActive is set and "View only"
            // otherwise.
            ApplyRemoteCursor();
            UpdateSendKeys();
            bool enabled = controlEpoch != null || controlPending;
            stopControl.Visible = enabled;
            requestControl.Visible = !enabled;
            stopControl.Text = controlPending ? "Cancel request" : "Control enabled";
            requestControl.Text = controlPending ? "Permission pending" : viewActive ? "Request control" : "View only";
            Button visibleButton = enabled ? stopControl : requestControl;
            // BringToFront is called only when the visible button isn't already at child index 0,
            // so repeated calls don't keep reordering the panel.
            if (visibleButton.Parent != null && visibleButton.Parent.Controls.GetChildIndex(visibleButton) != 0) visibleButton.BringToFront();
        }
        private void UpdateViewerChrome(ViewInfo info)
        {
            // Stores the remote cursor shape before applying it, so the pointer updates along with
            // every view update.
            remoteCursorShape = info.cursor;
            ApplyRemoteCursor();
            chromeInfo = info;
            // A blank or whitespace peer leaves the earlier name in place instead of clearing it.
            if (!string.IsNullOrWhiteSpace(info.peer)) chromePeerName = info.peer;
            string title = "AldeVel - " + chromePeerName;
            // Title and label are assigned only when their text differs, so repeated identical
            // updates leave them untouched.
            if (Text != title) Text = title;
            if (viewerPeer.Text != chromePeerName) viewerPeer.Text = chromePeerName;
            // The connected look needs both an "Active" state and an image already received.
            viewerPeer.Connected = info.state == "Active" && HasImage;
            // Active with transport "direct" gives "Direct", with "relay" gives "Relay", and with
            // any other transport gives "Secure". States "Ended" or "Idle" give "Offline", and any
            // other state gives "Waiting". For example, state "Connecting" shows "Waiting".
            string badge = info.state == "Active"
                ? (info.transport == "direct" ? "Direct" : info.transport == "relay" ? "Relay" : "Secure")
                : info.state == "Ended" || info.state == "Idle" ? "Offline" : "Waiting";
            // The tooltip is rebuilt only when the badge text changes, and it is chosen from the
            // transport alone.
            if (routeBadge.Text != badge)
            {
                routeBadge.Text = badge;
                viewerTips.SetToolTip(routeBadge, info.transport == "direct"
                    ? "Direct connection over the local network"
                    : info.transport == "relay"
                        ? "Encrypted connection through the relay"
                        : "Connection status");
            }
        }
        private void ShowConnectionDetails()
        {
            // Before any update, chromeInfo is null. The empty ViewInfo then has no peerId, so the
            // PC number line reads "Unavailable".
            ViewInfo info = chromeInfo ?? new ViewInfo();
            // The connection line reuses the badge text. The resolution comes from the image
            // currently shown, or "Waiting for image" when there is none.
            ShowViewerInformation("Connection details",
                "PC: " + chromePeerName +
                "\r\nPC number: " + (String.IsNullOrEmpty(info.peerId) ? "Unavailable" : DeviceNumbers.For(info.peerId)) +
                "\r\nConnection: " + routeBadge.Text +
                "\r\nReceived resolution: " + (picture.Image != null ? picture.Image.Width + " x " + picture.Image.Height : "Waiting for image") +
                "\r\nZoom: " + (picture.ActualSize ? "Actual size (100%)" : "Fit to window") +
                "\r\nAccess: " + (controlEpoch != null ? "Mouse and keyboard control" : "View only"));
        }
        private void ShowViewerInformation(string title, string content)
        {
            // Releases viewer input before the modal dialog takes focus away from the picture.
            ReleaseViewerInput();
            using (Form dialog = new Form())
            {
                dialog.Text = "AldeVel - " + title;
                dialog.ClientSize = new Size(480, 270); dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MinimizeBox = false; dialog.MaximizeBox = false;
                AppTheme.Apply(dialog);
                // Three rows: a 38-pixel title, a content area that fills the rest, and a 36-pixel
                // row for the Close button.
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 3 };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
                dialog.Controls.Add(layout);
                layout.Controls.Add(new Label { Text = title, Font = new Font("Segoe UI", 15F, FontStyle.Bold), Dock = DockStyle.Fill, ForeColor = AppTheme.Ink });
                layout.Controls.Add(new Label { Text = content, Font = new Font("Segoe UI", 10F), Dock = DockStyle.Fill, ForeColor = AppTheme.Muted });
                ThemeButton close = new ThemeButton { Text = "Close", Dock = DockStyle.Right, Width = 100, DialogResult = DialogResult.OK };
                AppTheme.Button(close);
                layout.Controls.Add(close);
                // Close is both the accept and the cancel button, so Enter and Esc both close the
                // dialog, and its DialogResult of OK ends ShowDialog. The using block disposes the
                // dialog afterwards.
                dialog.AcceptButton = close; dialog.CancelButton = close;
                dialog.ShowDialog(this);
            }
        }
        private void InitializeRemoteCursor()
        {
            // The saved setting is read only when an engine exists. Any trimmed content other than
            // "false" turns the option on, a missing file keeps the item's current Checked value,
            // and read errors are ignored.
            if (engine != null)
            {
                // Checked is loaded here, before the CheckedChanged handler below is attached, so
                // loading the setting doesn't write it straight back.
                try { if (File.Exists(CursorSetting)) matchRemoteCursor.Checked = File.ReadAllText(CursorSetting).Trim() != "false"; }
                catch { }
            }
            matchRemoteCursor.ToolTipText = "Use local Windows shapes for the remote pointer while controlling. Custom cursors and older PCs use the normal arrow.";
            sessionMenu.Items.Add(matchRemoteCursor);
            // Each change reapplies the cursor and, when an engine exists, writes "true" or
            // "false". A failed write is reported in the status bar instead of being thrown.
            matchRemoteCursor.CheckedChanged += (s, e) =>
            {
                ApplyRemoteCursor();
                if (engine != null)
                {
                    try { File.WriteAllText(CursorSetting, matchRemoteCursor.Checked ? "true" : "false"); }
                    catch (Exception ex) { status.Text = "Could not save cursor setting: " + ex.Message; }
                }
            };
            picture.MouseMove += (s, e) => ApplyRemoteCursor();
            picture.MouseEnter += (s, e) => ApplyRemoteCursor();
            // Leaving the picture or losing focus always falls back to the arrow. Entering, moving
            // or gaining focus re-evaluates the choice.
            picture.MouseLeave += (s, e) => picture.Cursor = Cursors.Arrow;
            picture.LostFocus += (s, e) => picture.Cursor = Cursors.Arrow;
            picture.GotFocus += (s, e) => ApplyRemoteCursor();
        }
        private string CursorSetting
        {
            // Stored as viewer-cursor.txt under Engine.Root.
            get { return Path.Combine(Engine.Root, "viewer-cursor.txt"); }
        }
        private void ApplyRemoteCursor()
        {
            // Before the picture has a handle, the point passed is (-1, -1), left of and above its
            // client area. The picture's current focus is passed along.
            ApplyRemoteCursorAt(picture.IsHandleCreated ? picture.PointToClient(Cursor.Position) : new Point(-1, -1), picture.Focused);
        }
        private void ApplyRemoteCursorAt(Point point, bool focused)
        {
            Point mapped;
            // The remote shape is used only when all four hold: the option is checked,
            // CanControl() is true, the picture has focus, and MapPoint reports the point as
            // visible. Failing any one, for example an unfocused picture, gives the arrow. The
            // cursor is assigned only when it actually changes.
            bool visible = picture.MapPoint(point, false, out mapped);
            Cursor next = matchRemoteCursor.Checked && CanControl() && focused && visible
                ? RemoteCursor.Local(remoteCursorShape)
                : Cursors.Arrow;
            if (picture.Cursor != next) picture.Cursor = next;
        }
    }
}
