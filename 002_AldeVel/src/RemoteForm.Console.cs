/*
 * Rebuilds the remote-control window into a console layout by moving existing controls into new
 * grids, and drives the saved-device list beneath it. The list is split into PC and Android
 * sections and filtered by a search box, and its first four column widths are stored in 96-DPI
 * units so they can be reapplied on any DPI. Row heights are rescaled on show and resize, and the
 * sharing row opens or collapses with the snapshot. Under Mono the requested window state is
 * reported back. A self-test renders fixture snapshots, checks layout rules and writes preview
 * images.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AldeVel {
    public sealed partial class RemoteForm : Form {
        /// <summary>
        /// Loads stored widths, applies them, then wires the resize events. A load failure is only
        /// logged, so the widths stay as they were, and ApplyPcColumnWidths returns early while
        /// they are null.
        /// </summary>
        void InitializePcColumnWidths() {
            try { if (desktopOptions != null) savedPcColumnWidths = desktopOptions.LoadPcColumnWidths(); } catch (Exception exception) { SessionLog.Write("PC columns", exception.Message); }
            ApplyPcColumnWidths();
            // The flag is armed only outside ApplyPcColumnWidths, so widths the code assigns
            // itself never lead to a save.
            peers.ColumnWidthChanging += (sender, e) => { if (!applyingPcColumnWidths) pcColumnResizeRequested = true; };
            peers.ColumnWidthChanged += (sender, e) => {
                // Persist only an explicit user resizing gesture.
                if (applyingPcColumnWidths || !pcColumnResizeRequested || !Visible || peers.Columns.Count < 4) return;
                // Disarmed before saving so that a later programmatic width change cannot persist
                // again.
                pcColumnResizeRequested = false;
                int[] widths = new int[4];
                // Stores physical widths as 96-DPI units, clamped to 24..4096. For example, 300 px
                // at 144 DPI becomes 300*96/144 = 200. A DPI below 96 is treated as 96.
                for (int i = 0; i < widths.Length; i++) widths[i] = Math.Max(24, Math.Min(4096, (int)Math.Round(peers.Columns[i].Width * 96.0 / Math.Max(96, peers.DeviceDpi))));
                savedPcColumnWidths = widths;
                // The in-memory widths are updated even if persisting fails, so the next apply
                // still uses them.
                try { if (desktopOptions != null) desktopOptions.SavePcColumnWidths(widths); } catch (Exception exception) { SessionLog.Write("PC columns", exception.Message); }
            };
        }

        /// <summary>
        /// Scales stored 96-DPI widths back to physical pixels. The stored array must hold at least
        /// four entries, because indexes 0..3 are read.
        /// </summary>
        void ApplyPcColumnWidths() {
            if (savedPcColumnWidths == null || peers.Columns.Count < 4) return;
            // Set before any width is assigned so that ColumnWidthChanging does not arm a save.
            // The finally block clears it even on the early return below.
            applyingPcColumnWidths = true;
            try {
                // Multiplying before the integer division keeps precision. For example, 200 at 144
                // DPI gives 200*144/96 = 300.
                for (int i = 0; i < 4; i++) peers.Columns[i].Width = savedPcColumnWidths[i] * Math.Max(96, peers.DeviceDpi) / 96;
                if (peers.Columns.Count <= 4) return;
                // A fifth column, if present, gets a fixed 88 logical pixels, which is 110 px at
                // 120 DPI.
                int reserved = 88 * Math.Max(96, peers.DeviceDpi) / 96;
                peers.Columns[4].Width = reserved;
                int total = reserved;
                for (int i = 0; i < 4; i++) total += peers.Columns[i].Width;
                // Any overflow past the list's client width is taken from the description column,
                // which is never made narrower than 120. For example, with a total of 1100, a
                // client width of 1000 and a description width of 400, the description becomes
                // 300.
                if (total > peers.ClientSize.Width) peers.Columns[DescriptionColumn].Width = Math.Max(120, peers.Columns[DescriptionColumn].Width - (total - peers.ClientSize.Width));
            } finally { applyingPcColumnWidths = false; }
        }

        /// <summary>
        /// Switches between the PC and Android lists. If FinishDescriptionEdit(true) refuses, the
        /// section stays unchanged. Otherwise the target text and peers.Tag are cleared and the
        /// current snapshot is re-rendered, so MatchesPcSearch applies the new section.
        /// </summary>
        void SelectDeviceSection(bool android) {
            if (!FinishDescriptionEdit(true)) return;
            androidSection = android; target.Text = ""; peers.Tag = null; if (current != null) Render(current); }

        // Shows both counts while making the active section obvious.
        void UpdateDeviceSections(Snapshot s) {
            // Counts skip peers for which IsPcRemoved is true, in both sections, and ignore the
            // search text. A null peer array counts as empty.
            int pcs = 0, phones = 0;
            foreach (Peer p in s.peers ?? new Peer[0]) if (!IsPcRemoved(p.peerId)) { if (IsAndroid(p)) phones++; else pcs++; }
            pcsSectionButton.Text = "PCs (" + pcs + ")";
            androidSectionButton.Text = "Android (" + phones + ")";
            // The active section gets the Soft background with Accent text, and the inactive one
            // Navy with Muted text.
            pcsSectionButton.BackColor = androidSection ? AppTheme.Navy : AppTheme.Soft;
            androidSectionButton.BackColor = androidSection ? AppTheme.Soft : AppTheme.Navy;
            pcsSectionButton.ForeColor = androidSection ? AppTheme.Muted : AppTheme.Accent;
            androidSectionButton.ForeColor = androidSection ? AppTheme.Accent : AppTheme.Muted;
            emptyPeers.Text = androidSection ? "No Android devices in this section. Use Save device to add a phone." : "No PCs to display. Enter a PC number above to connect.";
            peers.Columns[0].Text = androidSection ? "Android device" : "PC";
        }

        /// <summary>
        /// Case-insensitive match on os. A null or other os counts as a PC.
        /// </summary>
        static bool IsAndroid(Peer p) { return string.Equals(p.os, "android", StringComparison.OrdinalIgnoreCase); }
        void UpdateSelectedDeviceSummary() {
            if (peers.SelectedItems.Count == 0) { selectedDeviceSummary.Text = "Choose a saved device"; return; }
            ListViewItem item = peers.SelectedItems[0];
            // Builds "name · sub-item 2 · description". The description is left out when the item
            // lacks that sub-item or still shows the "Click to add..." placeholder. At least three
            // sub-items must exist.
            selectedDeviceSummary.Text = item.Text + "   ·   " + item.SubItems[2].Text + (item.SubItems.Count > DescriptionColumn && item.SubItems[DescriptionColumn].Text != "Click to add..." ? "   ·   " + item.SubItems[DescriptionColumn].Text : "");
        }

        /// <summary>
        /// Adds a 100% style only for a dimension of size 1. Callers with more rows or columns add
        /// their own styles, in order.
        /// </summary>
        static TableLayoutPanel ConsoleGrid(int columns, int rows) {
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Margin = Padding.Empty, BackColor = Color.Transparent };
            if (rows == 1) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); if (columns == 1) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return grid;
        }

        /// <summary>
        /// Must run after the base layout exists: it reads layout.RowStyles 0..5, list.RowStyles
        /// and ColumnStyles, the parents of checkUpdates and peers, and a control named
        /// DonateButton. SuspendLayout and ResumeLayout batch the many moves into one layout pass.
        /// </summary>
        void PolishConsole(TableLayoutPanel layout, Panel header, AppCard local, TableLayoutPanel oldLocal, AppCard saved, TableLayoutPanel list) {
            SuspendLayout();
            consoleLayout = layout;
            // These row heights are the 96-DPI values that RecalculateConsoleScale later rescales.
            // Row 3, the sharing row, is afterwards owned by UpdateConsoleSharing.
            ClientSize = new Size(1200, 880); MinimumSize = new Size(1000, 760); layout.Padding = new Padding(24, 12, 24, 16); layout.BackColor = Color.Transparent; layout.RowStyles[0].Height = 80; layout.RowStyles[1].Height = 228; layout.RowStyles[3].Height = 56; layout.RowStyles[4].Height = 36; layout.RowStyles[5].Height = 30;
            AppHeader appHeader = header as AppHeader; if (appHeader != null) appHeader.ConsoleStyle = true;
            header.BackColor = Color.Transparent; header.Padding = Padding.Empty;
            foreach (Control control in header.Controls) {
                // The old brand mark is hidden, and the title label moves to x=104 to clear the
                // 80-px artwork added below at x=4.
                if (control is BrandMark) control.Visible = false;
                else if (control is Label) { control.Location = new Point(104, 19); control.Font = new Font("Segoe UI", 25, FontStyle.Bold); control.BackColor = Color.Transparent; }
            }
            Control brand = ConsoleDesign.Artwork("imgMbInterlockOriginalVector", 80, 50); brand.Location = new Point(4, 13); header.Controls.Add(brand);
            // The old action container is captured before its buttons are moved into the
            // three-column grid: 180, 182, then the rest.
            Control actions = checkUpdates.Parent; TableLayoutPanel actionGrid = ConsoleGrid(3,1); actionGrid.Dock = DockStyle.Right; actionGrid.Width = 478; actionGrid.Padding = new Padding(0, 10, 0, 10); actionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));actionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 182));actionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            int actionIndex=0; foreach(Button button in new Button[]{trustedButton, checkUpdates, optionsButton }){ button.Dock = DockStyle.Fill; button.Margin = new Padding(3, 0, 3, 0); actionGrid.Controls.Add(button, actionIndex++, 0);}ConsoleDesign.Button(trustedButton,false,"imgIconUsers",true);ConsoleDesign.Button(checkUpdates,false,"imgIconRefresh",true);ConsoleDesign.Button(optionsButton,false,"imgIconGear",true);
            // The old container is disposed only when it is not the header itself, since disposing
            // the header would take the new controls with it.
            header.Controls.Add(actionGrid); if(!ReferenceEquals(actions, header)){ header.Controls.Remove(actions); actions.Dispose(); }
            // The local card is moved into a wrapper in row 1, then into a 50/50 pair with the new
            // remote card.
            TableLayoutPanel localPlacement = ConsoleGrid(1, 1); layout.Controls.Remove(local); layout.Controls.Add(localPlacement, 0, 1);
            TableLayoutPanel cardPair = ConsoleGrid(2, 1); cardPair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); cardPair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); localPlacement.Controls.Add(cardPair, 0, 0);
            cardPair.Controls.Add(local, 0, 0); local.Margin = new Padding(0,0,8,0); local.ConsoleStyle=true; local.Padding=new Padding(22,52,22,14);
            AppCard remote = Card("Connect to a PC"); remote.ConsoleStyle=true; remote.Padding=new Padding(22,52,22,14); remote.Margin=new Padding(8,0,0,0); cardPair.Controls.Add(remote, 1, 0);
            TableLayoutPanel localLayout = ConsoleGrid(2,1); localLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,70));localLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            Control monitor=ConsoleDesign.Artwork("imgIconMonitor",60,60);monitor.Anchor=AnchorStyles.Left;localLayout.Controls.Add(monitor,0,0);
            // Four fixed rows (name, caption, number, state) come before a filling row for host
            // actions.
            TableLayoutPanel localDetails=ConsoleGrid(1,5); int[] labelRows={38,24,44,24}; foreach(int height in labelRows) localDetails.RowStyles.Add(new RowStyle(SizeType.Absolute, height)); localDetails.RowStyles.Add(new RowStyle(SizeType.Percent,100));localDetails.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); localLayout.Controls.Add(localDetails,1,0);
            pcName.Font = new Font("Segoe UI", 11); pcName.AccessibleName="This PC name";deviceNumber.AccessibleName="This PC number";localDetails.Controls.Add(ConsoleDesign.Input(pcName),0,0);localDetails.Controls.Add(Caption("Your PC number"),0,1);
            TableLayoutPanel numberRow=ConsoleGrid(2,1);numberRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));numberRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,68));numberRow.Controls.Add(deviceNumber,0,0);deviceNumber.Font = new Font("Segoe UI", 19, FontStyle.Bold);deviceNumber.BackColor=ConsoleDesign.Bottom;deviceNumber.ForeColor=AppTheme.Ink;deviceNumber.Margin=new Padding(0,5,0,0);numberRow.Controls.Add(copyNumber,1,0);copyNumber.Text="Copy";copyNumber.Margin=new Padding(3,4,0,4);ConsoleDesign.Button(copyNumber,false,null,false);localDetails.Controls.Add(numberRow,0,2);
            localDetails.Controls.Add(state,0,3);
            // Columns 1 and 4 are zero-width, so start and stop sit right-aligned in 142 and 66
            // px, and signIn in column 4 gets no width.
            TableLayoutPanel hostActions=ConsoleGrid(5,1);hostActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));hostActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,0));hostActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,142));hostActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,66));hostActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,0));hostActions.Controls.Add(start,2,0);hostActions.Controls.Add(stop,3,0);hostActions.Controls.Add(signIn,4,0);localDetails.Controls.Add(hostActions,0,4);
            foreach(Button button in new Button[]{start, stop, signIn}){button.Margin=new Padding(3,1,0,1);ConsoleDesign.Button(button,false,null,false);}
            AttachHostStartButton(hostActions);
            TableLayoutPanel connectLayout=ConsoleGrid(1,3);connectLayout.Padding=new Padding(0,4,0,0);connectLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,25));connectLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,52));connectLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));connectLayout.Controls.Add(Caption("Enter a PC number"),0,0);
            // The entry row has a 48-px glyph, a filling number input, and a 110-px Connect
            // button, which is the only primary-styled button in this card.
            TableLayoutPanel entry=ConsoleGrid(3,1);entry.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,48));entry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));entry.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110));Control glyph=ConsoleDesign.Artwork("imgIconMonitor1",38,38);glyph.Anchor=AnchorStyles.Left;entry.Controls.Add(glyph,0,0);numberToConnect.Font=new Font("Segoe UI", 13);Panel input=ConsoleDesign.Input(numberToConnect);input.Margin=new Padding(0,4,12,4);entry.Controls.Add(input,1,0);entry.Controls.Add(connectNumber,2,0);connectNumber.Text="Connect";connectNumber.Margin=new Padding(0,4,0,4);ConsoleDesign.Button(connectNumber,true,null,false);connectLayout.Controls.Add(entry,0,1);
            TableLayoutPanel support=ConsoleGrid(2,1); support.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); support.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,216));
            detail.Padding=new Padding(0,10,10,0); support.Controls.Add(detail,0,0); support.SetColumnSpan(detail,1);
            // Undocked and anchored bottom-right, the invitation button keeps its fixed 216x38
            // size inside its 216-px column.
            createSupportInvitation.Dock=DockStyle.None;createSupportInvitation.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
            createSupportInvitation.Size=new Size(216,38);createSupportInvitation.Margin=new Padding(0,8,0,0);
            AppTheme.Button(createSupportInvitation,false,false);ConsoleDesign.Button(createSupportInvitation,false,null,false);
            // Hidden while a QuickSupport session is active.
            createSupportInvitation.Visible = !QuickSupport.Active;
            support.Controls.Add(createSupportInvitation,1,0);
            connectLayout.Controls.Add(support,0,2);remote.Controls.Add(connectLayout);
            // The previous local layout is removed and disposed, and the new one takes its place.
            local.Controls.Remove(oldLocal);oldLocal.Dispose();local.Controls.Add(localLayout);
            saved.Text="";saved.ConsoleStyle=true;list.BackColor=Color.Transparent; saved.Padding=new Padding(18,12,18,12); saved.Margin=new Padding(0,12,0,6); list.RowStyles[1].Height=46; list.RowStyles[3].Height=0; list.ColumnStyles[0].SizeType=SizeType.Absolute;list.ColumnStyles[0].Width=160;list.ColumnStyles[1].SizeType=SizeType.Percent;list.ColumnStyles[1].Width=100;
            // The list's container is lifted out of list so it can sit under the toolbar in
            // savedGroup.
            Control peerParent=peers.Parent; peerParent.BackColor=ConsoleDesign.Bottom; peers.BackColor=ConsoleDesign.Bottom; emptyPeers.BackColor=ConsoleDesign.Bottom; list.Controls.Remove(peerParent);
            TableLayoutPanel savedGroup=ConsoleGrid(1,2);savedGroup.RowStyles.Add(new RowStyle(SizeType.Absolute,46));savedGroup.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            // Toolbar columns are PCs 122, Android 142, search filling the rest, Save 120, and
            // refresh 48.
            TableLayoutPanel savedGrid=ConsoleGrid(5,1);savedGrid.Padding=new Padding(0,0,0,8);savedGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,122));savedGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,142));savedGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));savedGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));savedGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,48));pcSearch.Font=new Font("Segoe UI", 10);AppTheme.TextField(pcSearch);ConsoleDesign.Cue(pcSearch,"Search devices…");Panel searchArea=ConsoleDesign.Input(pcSearch);searchArea.Margin=new Padding(16,0,10,0);savedGrid.Controls.Add(searchArea,2,0);
            AppTheme.Button(pcsSectionButton,false,false);AppTheme.Button(androidSectionButton,false,false);
            ConsoleDesign.Button(pcsSectionButton,false,"imgIconMonitor2",true);ConsoleDesign.Button(androidSectionButton,false,"imgIconPhone",true);
            savedGrid.Controls.Add(pcsSectionButton,0,0);savedGrid.Controls.Add(androidSectionButton,1,0);
            pcsSectionButton.Dock=androidSectionButton.Dock=DockStyle.Fill;pcsSectionButton.Margin=androidSectionButton.Margin=Padding.Empty;
            pcsSectionButton.Click+=(s,e)=>SelectDeviceSection(false);androidSectionButton.Click+=(s,e)=>SelectDeviceSection(true);
            ThemeButton save=new ThemeButton{Text="Save device",Dock=DockStyle.Fill,Margin=new Padding(0,0,8,0)};
            AppTheme.Button(save,false,false);ConsoleDesign.Button(save,false,null,false);save.Click+=(s,e)=>ShowSaveDevice();savedGrid.Controls.Add(save,3,0);
            refresh.Text="↻";refresh.AccessibleName="Refresh saved devices";refresh.Margin=Padding.Empty;ConsoleDesign.Button(refresh,false,null,false);savedGrid.Controls.Add(refresh,4,0);
            savedGroup.Controls.Add(savedGrid,0,0);savedGroup.Controls.Add(peerParent,0,1);list.Controls.Add(savedGroup,0,0);list.SetColumnSpan(savedGroup,4);
            // The footer places the summary on the left, then chats, Connect and donate. Find
            // searches all descendants of layout, and the first match must be a Button.
            TableLayoutPanel footer=ConsoleGrid(4,1);footer.Padding=new Padding(0,6,0,0);footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,132));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,112));footer.Controls.Add(selectedDeviceSummary,0,0);incomingChatsButton.Dock=DockStyle.Fill;incomingChatsButton.Margin=new Padding(4,3,10,3);ConsoleDesign.Button(incomingChatsButton,false,null,false);footer.Controls.Add(incomingChatsButton,1,0);requestView.Text="→  Connect";requestView.Margin=new Padding(0,3,10,3);ConsoleDesign.Button(requestView,true,null,false);footer.Controls.Add(requestView,2,0);var donate=layout.Controls.Find("DonateButton",true)[0] as Button;donate.Margin=new Padding(0,3,0,3);ConsoleDesign.Button(donate,false,null,false);footer.Controls.Add(donate,3,0);list.Controls.Add(footer,0,1);list.SetColumnSpan(footer,4);
            // Calling UpdateSelectedDeviceSummary once shows the placeholder before any selection
            // exists.
            peers.PremiumConsole=true;peerIcons.ImageSize=new Size(32, 40);peers.SmallImageList=peerIcons;peers.SelectedIndexChanged+=(s,e)=>UpdateSelectedDeviceSummary();UpdateSelectedDeviceSummary();
            // Each keystroke re-renders the current snapshot, with MatchesPcSearch filtering. If
            // the pending description edit cannot be finished, the list is not refiltered.
            pcSearch.TextChanged += (s,e)=>{ if(!FinishDescriptionEdit(true)) return; if (current != null) Render(current); };
            emptyPeers.Text="No PCs to display. Enter a PC number above to connect.";result.BackColor=Color.Transparent;result.Padding=new Padding(2,4,2,4);
            // Rows are rescaled when the form is first shown and after every move or resize ends,
            // which covers a move to a screen with another DPI.
            Action density = () => RecalculateConsoleScale(); Shown+=(s,e)=>density(); ResizeEnd+=(s,e)=>density();
            ResumeLayout(true);
        }
        /// <summary>
        /// Hides Control.DeviceDpi. Only calls through a RemoteForm reference, such as those in
        /// RecalculateConsoleScale and UpdateConsoleSharing, use ScreenDpi.Of; peers.DeviceDpi is
        /// the list's own value.
        /// </summary>
        internal new int DeviceDpi { get { return ScreenDpi.Of(this); } }
        // Mono mend: Mono's Form.WindowState reports what X shows, and X without a window manager (Xvfb) neither
        // minimises nor maximises. Under Mono the requested state is kept and Resize raised, as Windows does.
        static readonly bool monoRuntime = Type.GetType("Mono.Runtime") != null;
        /// <summary>
        /// The last state passed to the setter. It defaults to Normal, so the getter is unchanged
        /// until a state is set.
        /// </summary>
        FormWindowState requestedWindowState;
        internal new FormWindowState WindowState {
            // The stored request replaces only a reported Normal. For example, after setting
            // Maximized under Xvfb the base reports Normal, so Maximized is returned.
            get { FormWindowState shown = base.WindowState; return monoRuntime && shown == FormWindowState.Normal ? requestedWindowState : shown; }
            // Resize is raised by hand only when the base state did not take the new value.
            set { requestedWindowState = value; base.WindowState = value; if (monoRuntime && base.WindowState != value) OnResize(EventArgs.Empty); }
        }
        // Keeps the console rows at their designed size on every DPI.
        void RecalculateConsoleScale() {
            if (consoleLayout == null || IsDisposed) return;
            // The same 96 floor as the column code. At 144 DPI the scale is 1.5, so row 1 becomes
            // 228*1.5 = 342.
            float scale = Math.Max(96, DeviceDpi) / 96f;
            // Entries of -1 leave rows 2 and 3 alone. Row 3 is sized by UpdateConsoleSharing,
            // which is called at the end.
            float[] heights = { 80, 228, -1, -1, 36, 30 };
            // Assigns only when a height actually differs, so an unchanged DPI leaves the row
            // styles untouched.
            for (int i = 0; i < heights.Length; i++) if (heights[i] > 0 && consoleLayout.RowStyles[i].Height != heights[i] * scale) consoleLayout.RowStyles[i].Height = heights[i] * scale;
            if (current != null) UpdateConsoleSharing(current);
        }
        void UpdateConsoleSharing(Snapshot s) {
            if (consoleLayout == null) return;
            // The sharing row shows while sharing, while a request is pending, or while an
            // approved ID is held.
            bool active = s.sharing != null || s.pending != null || approvedID != null;
            // 56 logical pixels scaled by DeviceDpi, for example 70 at 120 DPI. When inactive the
            // row collapses to 0.
            sharingPanel.Visible = active; float height = active ? 56 * DeviceDpi / 96f : 0;
            if (consoleLayout.RowStyles[3].Height != height) consoleLayout.RowStyles[3].Height = height;
        }
        bool MatchesPcSearch(Peer p) {
            // The section check comes first, so a phone never appears under PCs whatever the
            // query.
            if (IsAndroid(p) != androidSection) return false;
            string q = pcSearch.Text.Trim();
            // An empty query matches everything. Otherwise the name, the device number and the
            // description are searched case-insensitively. Spaces are removed from both the number
            // and the query, so "123 456" matches a number formatted as "123456...".
            return q.Length == 0 || ((p.name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || DeviceNumbers.For(p.peerId).Replace(" ","").IndexOf(q.Replace(" ",""), StringComparison.OrdinalIgnoreCase) >= 0 || (descriptions.Get(p.peerId) ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// Builds a form, renders fixture snapshots, checks layout and filter rules, and writes PNG
        /// previews into output. Each passing check adds one to the count, and the first failure
        /// throws InvalidOperationException carrying the check's name.
        /// </summary>
        public static int TestConsoleChrome(string output) {
            Directory.CreateDirectory(output);int checks=0;Action<bool,string> check=(ok,name)=>{if(!ok) throw new InvalidOperationException(name);checks++;};
            using(RemoteForm test=new RemoteForm(false,null,null)) {
                test.pcName.Text="Alex Home PC";
                Snapshot fixtureSnapshot = new Snapshot { state = "Running", peerId = "fixture-local", mode = "public", peers = new[] { new Peer { peerId = "fixture-anna", name = "Anna's PC", presence = "online", online = true }, new Peer { peerId = "fixture-work", name = "Work PC", presence = "online", online = true }, new Peer { peerId = "fixture-till", name = "Till PC", presence = "offline" } } };
                // The detail line is empty when routine, mentions "paused" while requests are
                // paused, and shows listenerError verbatim.
                test.Render(fixtureSnapshot);check(test.detail.Text=="","Routine ready message removed");fixtureSnapshot.requestsPaused=true;test.Render(fixtureSnapshot);check(test.detail.Text.Contains("paused"),"Paused access notice retained");fixtureSnapshot.requestsPaused=false;fixtureSnapshot.listenerError="Connection unavailable";test.Render(fixtureSnapshot);check(test.detail.Text==fixtureSnapshot.listenerError,"Connection errors retained");fixtureSnapshot.listenerError=null;test.Render(fixtureSnapshot);
                test.numberToConnect.Text="123 456 789 012";test.peers.Items[0].Selected=true;test.Preview(Path.Combine(output,"console.png"));test.Show();Application.DoEvents();check(test.checkUpdates.Visible&&test.optionsButton.Visible&&test.trustedButton.Visible,"Header actions visible");check(!ReferenceEquals(test.pcName.Parent,test.numberToConnect.Parent),"Local and remote inputs separated");
                // The form is shown by now, so a search of "Anna" leaves the single matching row
                // out of three.
                test.pcSearch.Text="Anna";Application.DoEvents();check(test.peers.Items.Count==1&&test.peers.Items[0].Text=="Anna's PC","Search filters names");
                test.pcSearch.Text=""; check(test.peers.Items.Count==3,"Clearing search restores PCs");
                // With an Android peer added, the PC section still lists three. The Android
                // section lists one, a non-matching search empties it, and switching back restores
                // the three.
                fixtureSnapshot.peers=new[]{fixtureSnapshot.peers[0],fixtureSnapshot.peers[1],fixtureSnapshot.peers[2],new Peer{peerId="fixture-phone",name="Alex phone",os="android",presence="online",online=true}};test.Render(fixtureSnapshot);check(test.peers.Items.Count==3,"Phone excluded from PCs");test.SelectDeviceSection(true);check(test.peers.Items.Count==1&&test.peers.Items[0].Text=="Alex phone","Android section shows phone");test.pcSearch.Text="missing";check(test.peers.Items.Count==0,"Android search filters");test.pcSearch.Text="";test.Preview(Path.Combine(output,"console-android.png"));test.SelectDeviceSection(false);check(test.peers.Items.Count==3,"Switch back restores PCs");
                // Twenty identical renders must not move the Connect button.
                Rectangle startBounds=test.connectNumber.Bounds;for(int i=0;i<20;i++) test.Render(fixtureSnapshot);check(startBounds==test.connectNumber.Bounds,"Connect button stable during status updates");
                test.Size=test.MinimumSize;
                // Raised directly because setting Size in code does not produce ResizeEnd, and
                // this runs the rescale handler.
                test.OnResizeEnd(EventArgs.Empty);
                Application.DoEvents();
                Control[] minimumActions={test.checkUpdates,test.optionsButton,test.trustedButton,test.connectNumber,test.copyNumber};
                // Every header and connect action must lie fully inside its parent's client area
                // at the minimum window size.
                foreach(Control control in minimumActions) check(control.Parent.ClientRectangle.Contains(control.Bounds),"Action fits minimum window: "+control.Text+" "+control.Bounds+" / "+control.Parent.ClientRectangle);
                // At minimum size the list must keep at least 230 px, and rows must use the 40-px
                // icon height set in PolishConsole.
                test.Preview(Path.Combine(output,"console-minimum.png"));check(test.peers.ClientSize.Height>=230,"Device list keeps room for at least five compact rows at minimum size");check(test.peerIcons.ImageSize.Height==40,"Compact device rows");
                // The support button's grid and the number input's entry row must hang from the
                // same container, and the button must fit inside its cell.
                check(ReferenceEquals(test.createSupportInvitation.Parent.Parent,test.numberToConnect.Parent.Parent.Parent),"Support invitation shares connection card");check(test.createSupportInvitation.Parent.ClientRectangle.Contains(test.createSupportInvitation.Bounds),"Support invitation fits connection card");
                test.ClientSize=new Size(1440,1000);
                test.Show();Application.DoEvents();
                test.peers.Items[0].Selected=true;test.Preview(Path.Combine(output,"console-large.png"));
                // An offline snapshot with no peers must leave the start button enabled.
                test.Render(new Snapshot{state = "Offline",peers = new Peer[0]});test.Preview(Path.Combine(output,"console-offline.png"));check(test.start.Enabled,"Connect network available offline");
            }
            // Reached only when every check passed.
            return checks;
        }
    }
}
