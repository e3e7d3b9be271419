/*
 * Builds the main remote-control window: a six-row layout holding a header, a "This PC" card with
 * the name, network buttons and device number, a computer list with its connect actions, a result
 * line and a footer. The constructor wires the events and then calls a chain of Initialize methods
 * that share fields such as current, engine, serviceSettings and closing. When startEngine is
 * false, settings loading, installed options, the description file paths and the Shown startup are
 * all skipped. A 750 ms timer polls status, and an error shown through ShowError pauses that
 * polling while the result line keeps the error colour. Closing first finishes any description
 * edit, then stops the timer, ends an active quick-support session and disposes the engine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AldeVel
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// target holds the Tag string of the chosen list row, which is what the connect actions
        /// read.
        /// </summary>
        readonly TextBox pcName = new TextBox(), deviceNumber = new TextBox(), target = new TextBox();
        readonly Button copyNumber = new ThemeButton(), start = new ThemeButton(), stop = new ThemeButton(), signIn = new ThemeButton(), refresh = new ThemeButton();
        readonly Label state = new Label(), detail = new Label(), result = new Label(), emptyPeers = new Label();
        readonly SmoothListView peers = new SmoothListView();
        readonly ImageList peerIcons = new ImageList();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        string lastError = "";
        readonly Color navy = AppTheme.Ink, teal = AppTheme.Accent, muted = AppTheme.Muted;
        readonly ConnectionHint connectionHint = new ConnectionHint();
        readonly System.Diagnostics.Stopwatch connectionHintClock = System.Diagnostics.Stopwatch.StartNew();

        public RemoteForm(bool startEngine = true, PcDescriptionStore descriptionStore = null, DesktopOptionsStore optionsStore = null)
        {
            // The startup presentation and the settings are only prepared when the engine will
            // run; quick-support mode takes its settings from QuickSupport instead of
            // connection-service.json beside the executable.
            if (startEngine) PrepareStartupPresentation();
            if (startEngine) serviceSettings = QuickSupport.Active ? QuickSupport.Settings : ServiceSettings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connection-service.json"));
            Text = "AldeVel";
            ClientSize = new Size(980, 840);
            MinimumSize = new Size(920, 800);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10);
            BackColor = AppTheme.Canvas;
            ForeColor = navy;
            DoubleBuffered = true;
            AppTheme.Apply(this);
            // Rows from top: 84 px header, 196 px "This PC" card, the computer list filling the
            // remaining height, a 64 px row that this constructor does not fill itself, a 44 px
            // result line and a 40 px footer.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 6 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 196));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Controls.Add(root);
            AppHeader header = new AppHeader { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 6) };
            header.Controls.Add(new BrandMark
            {
                MonogramOnly = true,
                Light = true,
                ForeColor = AppTheme.OnNavy,
                Location = new Point(18, 15),
                Size = new Size(76, 48)
            });
            header.Controls.Add(new Label
            {
                Text = "Remote",
                Font = new Font("Segoe UI", 23f, FontStyle.Bold),
                ForeColor = AppTheme.OnNavy,
                AutoSize = true,
                Location = new Point(110, 17)
            });
            // The update and desktop-option controls are attached to the header before it is
            // placed in the first row.
            InitializeUpdates(header);
            InitializeDesktopOptions(header, startEngine, optionsStore);
            root.Controls.Add(header, 0, 0);
            if (startEngine) InitializeInstalledOptions();

            AppCard mine = Card("This PC"); mine.BackColor = AppTheme.Soft; root.Controls.Add(mine, 0, 1);
            // Five columns: a 90 px caption, the stretching name box, and three fixed button
            // widths of 145, 84 and 110 px for Connect network, Stop and Sign in.
            TableLayoutPanel setup = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 4, Padding = new Padding(2, 0, 2, 0) };
            setup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            setup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            setup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            setup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
            setup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            setup.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            setup.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            setup.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            setup.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            mine.Controls.Add(setup);
            setup.Controls.Add(Caption("PC name"), 0, 0);
            // The 63-character limit equals the longest name LoadName accepts (one end character,
            // up to 61 middle characters, one end character).
            pcName.Text = LoadName(); pcName.Dock = DockStyle.Fill; pcName.MaxLength = 63; setup.Controls.Add(pcName, 1, 0);
            Setup(start, "Connect network", true);
            Setup(stop, "Stop", false);
            Setup(signIn, "Sign in", false);
            setup.Controls.Add(start, 2, 0);
            setup.Controls.Add(stop, 3, 0);
            setup.Controls.Add(signIn, 4, 0);
            TableLayoutPanel joined = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
            joined.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            joined.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            joined.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            joined.Controls.Add(Caption("This PC's number"), 0, 0);
            deviceNumber.ReadOnly = true; deviceNumber.Dock = DockStyle.Fill;
            deviceNumber.BackColor = AppTheme.Surface;
            deviceNumber.Font = new Font("Consolas", 17f, FontStyle.Bold); deviceNumber.Text = "Connecting...";
            joined.Controls.Add(deviceNumber, 1, 0);
            Setup(copyNumber, "Copy number", false);
            // Without a known peer id there is nothing to copy, so the click does nothing;
            // clipboard failures are shown through ShowError rather than thrown.
            copyNumber.Click += (sender, e) =>
            {
                if (current == null || string.IsNullOrEmpty(current.peerId)) return;
                try
                {
                    Clipboard.SetText(DeviceNumbers.For(current.peerId));
                    result.Text = "This PC's device number was copied.";
                }
                catch (Exception ex) { ShowError(ex.Message); }
            };
            joined.Controls.Add(copyNumber, 2, 0);
            // The number row spans all five setup columns, so its own three-column grid sets the
            // widths.
            setup.Controls.Add(joined, 0, 1); setup.SetColumnSpan(joined, 5);
            state.Text = "Starting..."; state.Font = new Font(Font, FontStyle.Bold); state.ForeColor = muted; state.Dock = DockStyle.Fill; state.TextAlign = ContentAlignment.MiddleLeft; setup.Controls.Add(state, 0, 2); setup.SetColumnSpan(state, 5);
            detail.Text = "Your saved sign-in will connect automatically when you open the app.";
            detail.ForeColor = muted; detail.Dock = DockStyle.Fill; setup.Controls.Add(detail, 0, 3); setup.SetColumnSpan(detail, 5);

            AppCard pcs = Card("Computers"); pcs.Margin = new Padding(0, 12, 0, 8); root.Controls.Add(pcs, 0, 2);
            // The third column and third row start at zero size, and the last column is a fixed
            // 145 px for the Refresh list button.
            TableLayoutPanel pcLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4, Padding = Padding.Empty };
            pcLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            pcLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            pcLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
            pcLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            pcLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            pcLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            pcLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            pcLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            pcs.Controls.Add(pcLayout);
            peers.View = View.Details;
            peers.FullRowSelect = true; peers.MultiSelect = false; peers.HideSelection = false; peers.Dock = DockStyle.Fill;
            peers.Columns.Add("PC", 365);
            peers.Columns.Add("Status", 120);
            peers.Columns.Add("Device number", 230);
            // While refreshingPeers is set, selection changes caused by rebuilding the list are
            // ignored, so target and the buttons keep their current values.
            peers.SelectedIndexChanged += (sender, e) => {
                if (refreshingPeers) return;
                target.Text = peers.SelectedItems.Count > 0 ? (string)peers.SelectedItems[0].Tag : "";
                UpdateButtons();
            };
            // Activating a row (double-click or Enter) copies its Tag into target first, because
            // ConnectSelectedAsync works from that selection.
            peers.ItemActivate += async (sender, e) => {
                if (peers.SelectedItems.Count == 0) return;
                target.Text = (string)peers.SelectedItems[0].Tag;
                await ConnectSelectedAsync();
            };
            pcLayout.Controls.Add(peers, 0, 0);
            pcLayout.SetColumnSpan(peers, 4);
            Setup(requestView, "Connect", true);
            Setup(trustedButton, "Access permissions", false);
            Setup(refresh, "Refresh list", false);
            pcLayout.Controls.Add(requestView, 0, 1);
            pcLayout.Controls.Add(trustedButton, 1, 1);
            pcLayout.Controls.Add(refresh, 3, 1);
            InitializeNumberConnect(pcLayout);
            result.Text = "Choose a saved PC, or enter a PC number to get started.";
            result.Dock = DockStyle.Fill;
            result.Padding = new Padding(12, 8, 12, 8);
            result.BackColor = AppTheme.Canvas;
            result.ForeColor = navy;
            result.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(result, 0, 4);
            TableLayoutPanel notes = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            notes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            notes.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            root.Controls.Add(notes, 0, 5);
            // The footer hint depends on Engine.IsInstalled: installed copies point to Access
            // permissions, others explain the tray behaviour.
            notes.Controls.Add(new Label {
                Text = Engine.IsInstalled
                    ? "When enabled, sign-in access stays on after closing this app. Manage it in Access permissions."
                    : "X keeps AldeVel running in the tray. Right-click its tray icon to exit.",
                Dock = DockStyle.Fill, ForeColor = muted, TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);
            ThemeButton support = new ThemeButton { Name = "DonateButton" };
            Setup(support, "♥ Donate", false);
            support.Dock = DockStyle.Fill; support.Margin = new Padding(8, 0, 0, 0);
            // The page is opened through the shell; a failure is reported on the result line.
            support.Click += delegate {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://ko-fi.com/exampledeveloper") { UseShellExecute = true }); }
                catch (Exception supportError) { ShowError("Could not open Ko-fi: " + supportError.Message); }
            };
            notes.Controls.Add(support, 1, 0);
            // A caller-supplied description store wins; otherwise both stores get a file under
            // Engine.Root only when the engine runs, and a null path otherwise.
            InitializeDescriptions(
                descriptionStore
                ?? new PcDescriptionStore(
                    startEngine ? Path.Combine(Engine.Root, "pc-descriptions.json") : null,
                    "PC descriptions"),
                new PcDescriptionStore(
                    startEngine ? Path.Combine(Engine.Root, "removed-pcs.json") : null,
                    "removed PC list"));
            InitializeFiles(pcLayout);
            InitializeSaveDevice();
            InitializeScreenViewing(root, startEngine);
            InitializeClipboard();
            InitializeQuickConnect(startEngine);
            // This must run after the list has been added to pcLayout, because it takes the list
            // out and puts it back inside a framing panel.
            PolishPcList(pcLayout);
            InitializeChat();
            // The number field used here is created by the number-connect setup above, so this
            // styling has to follow it.
            AppTheme.TextField(pcName); AppTheme.TextField(deviceNumber); AppTheme.TextField(numberToConnect);
            deviceNumber.BorderStyle = BorderStyle.None;
            deviceNumber.BackColor = AppTheme.Soft;
            deviceNumber.ForeColor = AppTheme.Accent;
            deviceNumber.Margin = new Padding(4, 5, 4, 0);
            PolishConsole(root, header, mine, setup, pcs, pcLayout);
            InitializePcColumnWidths();
            if (!QuickSupport.Active) InitializeMainWindowPlacement();
            InitializeSupportInvitations();
            if (QuickSupport.Active) ConfigureQuickSupport();
            // With missing or incomplete settings the click reloads the installed options, opens
            // the options dialog if they are still incomplete, and never connects on that click.
            start.Click += async (sender, e) => {
                if (serviceSettings == null || !serviceSettings.IsComplete) {
                    LoadInstalledOptions();
                    if (serviceSettings == null || !serviceSettings.IsComplete) OpenDesktopOptions();
                    return;
                }
                await Action(ConnectNetworkWithRetry);
            };
            // Local capture is stopped before the engine is told to stop.
            stop.Click += async (sender, e) => await Action(delegate { StopLocalCapture(); return engine.Call<Snapshot>(new { command = "stop" }); });
            refresh.Click += async (sender, e) => await Action(RefreshPeers);
            timer.Interval = 750;
            // A tick is skipped while a poll is still running or while an error is shown, so an
            // error message stays visible instead of being overwritten by the next status.
            timer.Tick += async (sender, e) => { if (polling || result.ForeColor == AppTheme.Error) return; try { await RefreshStatus(); } catch (Exception error) { ShowError(error.Message); } };
            UpdateButtons();
            // Start runs on Shown only when the engine is enabled, so test or preview instances
            // never contact it.
            if (startEngine) Shown += Start;
            // If FinishDescriptionEdit(true) fails, closing is cancelled; otherwise closing is set
            // so later ShowError calls are ignored, and the support-end call waits up to 2 s with
            // its errors swallowed.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (!FinishDescriptionEdit(true)) { e.Cancel = true; return; }
                closing = true; timer.Stop();
                if (QuickSupport.Active && engine != null)
                {
                    StopLocalCapture();
                    try { engine.Call<object>(new { command = "support-end", id = QuickSupport.Ticket.id }).Wait(2000); }
                    catch { }
                }
                if (engine != null) engine.Dispose();
            };
        }

        AppCard Card(string title) { return new AppCard(title); }
        Label Caption(string s) { return new Label { Text = s, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = muted }; }
        void Setup(Button b, string text, bool primary) { b.Text = text; b.Dock = DockStyle.Fill; b.Margin = new Padding(3); AppTheme.Button(b, primary, false); }
        /// <summary>
        /// Wraps the list in a surface-coloured panel and builds a 28×42 icon with the artwork
        /// drawn in a 22 px square at (3,10), added twice so image indices 0 and 1 both exist. An
        /// empty-state label covers the frame and the list starts hidden.
        /// </summary>
        void PolishPcList(TableLayoutPanel grid)
        {
            Panel listFrame = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Surface, Margin = new Padding(0, 0, 0, 4) };
            grid.Controls.Remove(peers); listFrame.Controls.Add(peers); grid.Controls.Add(listFrame, 0, 0); grid.SetColumnSpan(listFrame, 4);
            peers.BorderStyle = BorderStyle.None;
            peers.BackColor = AppTheme.Surface; peers.ForeColor = navy; peers.HeaderStyle = ColumnHeaderStyle.Nonclickable; peers.StyleDesktopList(true);
            peers.Columns[2].Text = "PC number";
            peerIcons.ImageSize = new Size(28, 42); peerIcons.ColorDepth = ColorDepth.Depth32Bit;
            peerIcon = new Bitmap(28, 42);
            using (Graphics graphics = Graphics.FromImage(peerIcon))
            {
                IconArtwork.Draw(graphics, new Rectangle(3, 10, 22, 22));
            }
            peerIcons.Images.Add(peerIcon); peerIcons.Images.Add(peerIcon); peers.SmallImageList = peerIcons;

            emptyPeers.Text = "No PCs here yet\r\n\r\nEnter a PC number below to make your first connection.";
            emptyPeers.TextAlign = ContentAlignment.MiddleCenter; emptyPeers.ForeColor = muted;
            emptyPeers.BackColor = AppTheme.Surface;
            emptyPeers.Dock = DockStyle.Fill; emptyPeers.Padding = new Padding(10);
            listFrame.Controls.Add(emptyPeers); emptyPeers.BringToFront();
            peers.Visible = false;
            // Column sizing is posted with BeginInvoke so it runs after the resize layout
            // finishes, and it is skipped if the list was disposed meanwhile.
            peers.Resize += (s, e) => { if (peers.IsHandleCreated) peers.BeginInvoke((Action)(() => { if (!peers.IsDisposed) SizePeerColumns(); })); else SizePeerColumns(); };
            // The image list and the bitmap belong to the form and are released when it is
            // disposed.
            Disposed += (s, e) => { peerIcons.Dispose(); if (peerIcon != null) peerIcon.Dispose(); };
        }
        /// <summary>
        /// Saved widths take priority. Otherwise widths are scaled from 96 DPI: for example, at 96
        /// DPI with a 1000 px client area, 90 px status and 175 px number, free = 1000-90-175-88 =
        /// 647, PC = max(170, 291) = 291, and description = max(200, 356) = 356. The last column is
        /// a fixed 88 px.
        /// </summary>
        void SizePeerColumns()
        {
            if (savedPcColumnWidths != null)
            {
                ApplyPcColumnWidths();
                return;
            }
            // If a pending description edit cannot be finished, the columns are left unchanged.
            if (!FinishDescriptionEdit(true)) return;
            // The scale never drops below 96, so the minimum widths never shrink below their base
            // pixel values.
            int scale = Math.Max(96, peers.DeviceDpi);
            int statusWidth = Math.Max(90 * scale / 96, TextRenderer.MeasureText("Unknown", peers.Font).Width + 36 * scale / 96);
            int numberWidth = Math.Max(175 * scale / 96, TextRenderer.MeasureText("999 999 999 999", peers.Font).Width + 20 * scale / 96);
            int free = peers.ClientSize.Width - statusWidth - numberWidth - 88 * scale / 96;
            int pcWidth = Math.Max(170 * scale / 96, free * 45 / 100);
            int descriptionWidth = Math.Max(200 * scale / 96, free - pcWidth);
            // applyingPcColumnWidths marks these widths as set by code, and the finally block
            // clears it even if setting a width throws.
            applyingPcColumnWidths = true;
            peers.BeginUpdate();
            int[] widths;
            try
            {
                widths = new[] { pcWidth, statusWidth, numberWidth, descriptionWidth, 88 * scale / 96 };
                for (int i = 0; i < widths.Length; i++)
                    if (peers.Columns[i].Width != widths[i])
                        peers.Columns[i].Width = widths[i];
            }
            finally
            {
                peers.EndUpdate();
                applyingPcColumnWidths = false;
            }
        }
        /// <summary>
        /// A saved name is used only if it is 1 to 63 characters of lowercase letters, digits and
        /// inner hyphens. Otherwise the machine name is lowercased, other characters become '-',
        /// outer hyphens are trimmed, the result is cut to 45 characters and prefixed, for example
        /// "Office PC_2" becomes "aldevel-office-pc-2".
        /// </summary>
        static string LoadName() {
            try { string saved = File.ReadAllText(Path.Combine(Engine.Root, "pc-name.txt")).Trim(); if (Regex.IsMatch(saved, "^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$")) return saved; } catch { }
            string normalized = Regex.Replace(Environment.MachineName.ToLowerInvariant(), "[^a-z0-9-]", "-").Trim('-');
            return "aldevel-" + (normalized.Length > 45 ? normalized.Substring(0, 45) : normalized);
        }
        /// <summary>
        /// The name is stored trimmed and lowercased after protecting the root folder; LoadName
        /// checks the pattern again when reading, and write errors go to the result line.
        /// </summary>
        void SaveName(string n) { try { Engine.Protect(Engine.Root); File.WriteAllText(Path.Combine(Engine.Root, "pc-name.txt"), n.Trim().ToLowerInvariant()); } catch (Exception e) { ShowError(e.Message); } }
        /// <summary>
        /// Only 16-character codes are grouped 4-4-4-4, for example "ABCDEFGHIJKLMNOP" becomes
        /// "ABCD-EFGH-IJKL-MNOP"; other lengths are returned unchanged and null becomes "".
        /// </summary>
        static string FormatCode(string c) { return c != null && c.Length == 16 ? c.Substring(0, 4) + "-" + c.Substring(4, 4) + "-" + c.Substring(8, 4) + "-" + c.Substring(12, 4) : c ?? ""; }
        /// <summary>
        /// Ignored once the form is closing. Otherwise the message is logged and shown in the error
        /// colour, which also pauses timer polling until that colour is replaced.
        /// </summary>
        void ShowError(string message)
        {
            if (closing) return;
            SessionLog.Write("app error", message);
            result.ForeColor = AppTheme.Error;
            result.Text = message;
        }
    }
}
