/*
 * A Windows Forms dialog for editing per-device access settings: screen access mode, session
 * length, file transfer policy and chat policy. Edits go to the window's own list of rows, and
 * Apply passes a new copied list to the persist callback. Selecting a row loads its values into
 * four combo boxes through SelectRow, and combo changes flow back into the row and its list cells
 * through EditRow, which marks the dialog dirty. The loading flag stops EditRow from reacting
 * while controls are being filled by code. The busy flag lets only one async action (apply, pause
 * toggle or device save) run at a time, and it blocks closing while one is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel {
    public class AccessPermissionsWindow : Form {
        /// <summary>
        /// Hides Form.DeviceDpi with the value from ScreenDpi.Of. The scroll handler uses it to
        /// scale the body's 650-pixel minimum height.
        /// </summary>
        internal new int DeviceDpi { get { return ScreenDpi.Of(this); } }
        private readonly SmoothListView list = new SmoothListView();
        private readonly ComboBox mode = new ThemeComboBox(), hours = new ThemeComboBox(), fileMode = new ThemeComboBox(), chatMode = new ThemeComboBox();
        private readonly Label status = new Label();
        private readonly Button apply = new ThemeButton();
        /// <summary>
        /// Built from the caller's rows through Copy, and owned by this window. Each list item's
        /// Tag points at one of these objects, so edits made through SelectedRow change them in
        /// place.
        /// </summary>
        private readonly List<PcAccess> rows;
        private readonly CheckBox showRemoved = new CheckBox();
        private readonly ContextMenuStrip rowMenu = new ContextMenuStrip();
        private readonly Button incomingPause = new ThemeButton();
        private readonly Func<bool, Task> setPaused;
        /// <summary>
        /// Flipped only after setPaused completes, so a failed call leaves both the state and the
        /// button label unchanged.
        /// </summary>
        private bool paused;
        private readonly Func<TrustedPc, Task> saveDevice;
        private readonly Func<string, bool> deviceSaved;
        private readonly ToolStripMenuItem saveDeviceItem = new ToolStripMenuItem("Save to saved devices");
        private readonly bool installed;
        private readonly Func<List<PcAccess>, Task> save;
        /// <summary>
        /// loading suppresses EditRow while controls are set by code, busy marks a running async
        /// action, and dirty records edits that have not been applied yet.
        /// </summary>
        private bool loading, busy, dirty;
        public AccessPermissionsWindow(List<PcAccess> initial, bool installedMode, Func<List<PcAccess>, Task> persist, bool incomingPaused = false, Func<bool, Task> pauseAction = null, Func<TrustedPc, Task> rememberDevice = null, Func<string, bool> isDeviceSaved = null) {
            saveDevice = rememberDevice; deviceSaved = isDeviceSaved;
            paused = incomingPaused; setPaused = pauseAction;
            rows = initial.ConvertAll(r => r.Copy()); installed = installedMode; save = persist;
            DialogDesign.Prepare(this, "Access permissions", new Size(1180, 850), new Size(940, 640));
            TableLayoutPanel root = DialogDesign.Stack(84,0,56); root.Padding=new Padding(24); Controls.Add(root);
            root.Controls.Add(DialogDesign.Header("Access permissions","Choose what each device may access on this computer."));
            Panel scroll = new Panel{Dock=DockStyle.Fill,AutoScroll=true,Margin=Padding.Empty}; root.Controls.Add(scroll);
            TableLayoutPanel body = DialogDesign.Stack(68,0,224,38);
            body.Dock = DockStyle.Top; body.Height = 650; scroll.Controls.Add(body);
            // Keeps the top-docked body at least 650 pixels scaled by DPI/96, and otherwise at the
            // viewport height. At 144 DPI the minimum is 975, so a 700-pixel viewport scrolls,
            // while a 1000-pixel viewport stretches the body to 1000.
            scroll.SizeChanged += delegate { int min = Math.Max(650 * DeviceDpi / 96, scroll.ClientSize.Height); if (body.Height != min) body.Height = min; };
            AppCard pauseCard = DialogDesign.Card(14); pauseCard.Padding = new Padding(14, 4, 14, 4);
            TableLayoutPanel pauseGrid = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Margin=Padding.Empty};
            pauseGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); pauseGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,255));
            pauseGrid.Controls.Add(DialogDesign.Label("Pausing ends incoming sessions and blocks new connections, including trusted PCs. Saved permissions are kept until you resume.",10,false));
            // The button stays disabled when no pause callback was supplied.
            incomingPause.Dock=DockStyle.Fill; DialogDesign.Button(incomingPause,false,false); incomingPause.Margin=new Padding(12,0,0,0); incomingPause.Enabled=setPaused!=null; UpdatePauseLabel();
            pauseGrid.Controls.Add(incomingPause); pauseCard.Controls.Add(pauseGrid); body.Controls.Add(pauseCard);
            incomingPause.Click += async delegate { await TogglePause(); };
            AppCard listCard=DialogDesign.Card(8); list.View=View.Details;list.FullRowSelect=true;list.HideSelection=false;list.MultiSelect=false;list.Dock=DockStyle.Fill;
            list.Columns.Add("PC",180);list.Columns.Add("PC number",170);list.Columns.Add("Access",240);list.Columns.Add("Session length",125);list.Columns.Add("File transfers",175);list.Columns.Add("Chat",160);
            DialogDesign.List(list,32);listCard.Controls.Add(list);body.Controls.Add(listCard);
            AppCard editor=DialogDesign.Card(14);
            TableLayoutPanel grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=7,Margin=Padding.Empty};
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,65));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,35));
            // Seven fixed rows. Rows 1 and 4 hold the combo boxes at 34 pixels, and the other rows
            // hold labels.
            int[] heights = {24,34,24,24,34,24,26}; foreach(int h in heights)grid.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
            grid.Controls.Add(DialogDesign.Label("Screen access",10,true),0,0);grid.Controls.Add(DialogDesign.Label("Session length",10,true),1,0);
            mode.DropDownStyle=hours.DropDownStyle=ComboBoxStyle.DropDownList;mode.Dock=hours.Dock=DockStyle.Fill;mode.Margin=new Padding(0,4,14,4);hours.Margin=new Padding(0,4,0,4);
            // The item index is stored directly as the row's Mode in EditRow and read back in
            // SelectRow, so this order must match the mode values. The sign-in option is offered
            // only in installed mode.
            mode.Items.AddRange(installed ? new object[]{"Ask each time","Allow while app is open","Allow including Windows sign-in"} : new object[]{"Ask each time","Allow while app is open"});
            // The index maps to AccessRules.Durations: EditRow indexes into it and SelectRow uses
            // Array.IndexOf on it. A duration that is not in that array gives -1, which leaves
            // nothing selected.
            hours.Items.AddRange(new object[]{"1 hour","4 hours","8 hours","Permanent"});
            grid.Controls.Add(mode,0,1);grid.Controls.Add(hours,1,1);
            Label controlNote=DialogDesign.Label("Allowing control includes switching screens. Permanent means no session time limit.",9,false);grid.Controls.Add(controlNote,0,2);grid.SetColumnSpan(controlNote,2);
            grid.Controls.Add(DialogDesign.Label("File transfers",10,true),0,3);grid.Controls.Add(DialogDesign.Label("Chat",10,true),1,3);
            fileMode.DropDownStyle=ComboBoxStyle.DropDownList;fileMode.Dock=DockStyle.Fill;fileMode.Margin=new Padding(0,4,14,4);
            // As with mode, the item index is the stored Files value, and the chat list below
            // works the same way for Chat.
            fileMode.Items.AddRange(new object[]{"Ask each time","Allow automatically","Block"});grid.Controls.Add(fileMode,0,4);
            chatMode.DropDownStyle=ComboBoxStyle.DropDownList;chatMode.Dock=DockStyle.Fill;chatMode.Margin=new Padding(0,4,0,4);
            chatMode.Items.AddRange(new object[]{"Ask first","Allow automatically","Block"});grid.Controls.Add(chatMode,1,4);
            grid.Controls.Add(DialogDesign.Label("Automatic receipts: Documents / AldeVel Received Files",9,false),0,5);
            grid.Controls.Add(DialogDesign.Label("Ask-first approvals last until AldeVel exits",9,false),1,5);
            Label menuNote=DialogDesign.Label("Right-click a device to save it to the main list, remove access or restore a removed device.",9,false);grid.Controls.Add(menuNote,0,6);grid.SetColumnSpan(menuNote,2);
            editor.Controls.Add(grid);body.Controls.Add(editor);
            status.Text=installed ? "Windows sign-in access covers locked screens and administrator prompts. Applying changes may disconnect an active session." : "Access is limited to the unlocked desktop while AldeVel is open. Windows sign-in access requires installed AldeVel.";
            status.Dock=DockStyle.Fill;status.ForeColor=AppTheme.Muted;status.TextAlign=ContentAlignment.MiddleLeft;status.AutoEllipsis=true;body.Controls.Add(status);
            TableLayoutPanel footer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,Margin=Padding.Empty};
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,122));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,174));
            showRemoved.Text="Show removed PCs";showRemoved.Dock=DockStyle.Fill;showRemoved.ForeColor=AppTheme.Muted;footer.Controls.Add(showRemoved);
            showRemoved.CheckedChanged+=(s,e)=>RefreshRows();
            ThemeButton close=new ThemeButton{Text="Close",Dock=DockStyle.Fill}; DialogDesign.Button(close,false,false);close.Click+=(s,e)=>Close();
            apply.Text="Apply changes";apply.Dock=DockStyle.Fill;DialogDesign.Button(apply,true,false);apply.Margin=new Padding(12,4,0,4);
            footer.Controls.Add(close);footer.Controls.Add(apply);root.Controls.Add(footer);
            rowMenu.Items.Add(saveDeviceItem);
            saveDeviceItem.Click += async delegate { await SaveSelectedDevice(); };
            rowMenu.Items.Add(new ToolStripSeparator());
            ToolStripItem remove=rowMenu.Items.Add("Remove PC",null,(s,e)=>RemoveSelected(false));
            ToolStripItem restore=rowMenu.Items.Add("Restore PC",null,(s,e)=>RemoveSelected(true));
            // Cancels the menu while busy or when no single row is selected. An exception from the
            // saved-device check is shown in the status line, and the device is then treated as
            // not saved. Remove and Restore swap visibility based on the row's Removed flag.
            rowMenu.Opening+=(s,e)=>{PcAccess selected=SelectedRow();e.Cancel=busy||selected==null;if(selected!=null){bool backedUp=false;try{if(deviceSaved!=null)backedUp=deviceSaved(selected.Pc.peerId);}catch(Exception error){status.Text=error.Message;}saveDeviceItem.Text=backedUp?"Already saved":"Save to saved devices";saveDeviceItem.Enabled=saveDevice!=null&&!backedUp;remove.Visible=!selected.Removed;restore.Visible=selected.Removed;}};
            // A right click clears the selection and then selects the row under the cursor, so the
            // menu acts on that row. A click on empty space leaves nothing selected, and Opening
            // then cancels.
            list.ContextMenuStrip=rowMenu;list.MouseDown+=(s,e)=>{if(e.Button==MouseButtons.Right){ListViewHitTestInfo hit=list.HitTest(e.Location);foreach(ListViewItem row in list.Items)row.Selected=false;if(hit.Item!=null)hit.Item.Selected=true;}};
            FormClosed+=(s,e)=>rowMenu.Dispose();
            // The combo handlers are attached after the first fill, and every later programmatic
            // fill is wrapped in loading.
            RefreshRows();list.SelectedIndexChanged+=(s,e)=>SelectRow();mode.SelectedIndexChanged+=delegate{EditRow();};hours.SelectedIndexChanged+=delegate{EditRow();};fileMode.SelectedIndexChanged+=delegate{EditRow();};chatMode.SelectedIndexChanged+=delegate{EditRow();};
            apply.Click+=async (s,e)=>await Apply();
            // Closing is refused while an action runs. With unapplied edits, closing goes ahead
            // only if the user answers Yes.
            FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy)e.Cancel=true;else if(dirty&&MessageBox.Show(this,"Discard unapplied permission changes?","AldeVel",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)e.Cancel=true;};
            // Selects the first row and loads it into the editors. Apply starts disabled because
            // nothing has changed yet.
            if(list.Items.Count>0)list.Items[0].Selected=true;SelectRow();apply.Enabled=false;
        }
        /// <summary>
        /// Saves the selected device through the callback without touching permissions or dirty.
        /// Afterwards it refreshes the editors and restores Apply to the dirty state.
        /// </summary>
        internal async Task SaveSelectedDevice() {
            PcAccess selected = SelectedRow();
            if (busy || selected == null || saveDevice == null) return;
            busy = true; saveDeviceItem.Enabled = false; apply.Enabled = false;
            try { await saveDevice(selected.Pc); status.Text = "Device saved to the main list. Access permissions are unchanged."; }
            catch (Exception error) { status.Text = "Could not save device: " + error.Message; }
            finally { busy = false; SelectRow(); apply.Enabled = dirty; }
        }
        private void UpdatePauseLabel() {
            incomingPause.Text = paused ? "Resume incoming connections" : "Pause incoming connections";
        }
        /// <summary>
        /// Requests the opposite of the current pause state. The local flag and label change only
        /// if the awaited call succeeds, and a failure is reported in the status line.
        /// </summary>
        internal async Task TogglePause() {
            if (busy || setPaused == null) return;
            busy = true;
            incomingPause.Enabled = apply.Enabled = false;
            try {
                await setPaused(!paused);
                paused = !paused;
                UpdatePauseLabel();
                status.Text = paused ? "Incoming connections are paused. Saved PC permissions have not changed." : "Incoming connections resumed using the existing PC permissions.";
            } catch (Exception error) {
                status.Text = "Could not change incoming access: " + error.Message;
            } finally {
                busy = false; incomingPause.Enabled = true; apply.Enabled = dirty;
            }
        }
        /// <summary>
        /// Returns null unless exactly one row is selected, even though MultiSelect is off, because
        /// right-click handling can clear the selection.
        /// </summary>
        private PcAccess SelectedRow() { return list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag as PcAccess : null; }
        /// <summary>
        /// Rebuilds the list from rows and hides removed rows unless "Show removed PCs" is checked.
        /// A row with mode None shows a dash for session length. Clearing the list drops the
        /// selection, so SelectRow at the end disables the editors until a row is picked again.
        /// </summary>
        private void RefreshRows() { loading = true; list.BeginUpdate(); try { list.Items.Clear(); foreach (PcAccess r in rows) if (!r.Removed || showRemoved.Checked) { ListViewItem item = new ListViewItem(new[]{r.Pc.name,DeviceNumbers.For(r.Pc.peerId),r.Removed?"Removed":AccessRules.ModeName(r.Mode),r.Mode==AccessMode.None?"—":AccessRules.DurationName(r.Hours),FileAccessPolicy.Name(r.Files),ChatAccessPolicy.Name(r.Chat)});item.Tag=r;list.Items.Add(item);} } finally { list.EndUpdate(); loading = false; } SelectRow(); }
        /// <summary>
        /// Only marks the row through AccessRules and makes the dialog dirty. Nothing is revoked or
        /// restored until Apply saves the rows.
        /// </summary>
        private void RemoveSelected(bool restore) { if(busy)return; PcAccess selected=SelectedRow();if(selected==null)return;if(restore)AccessRules.Restore(selected);else AccessRules.Remove(selected);dirty=true;apply.Enabled=true;RefreshRows();status.Text=restore?"Click Apply changes to restore this PC. It will ask for approval.":"Click Apply changes to revoke saved access and remove this PC."; }

        /// <summary>
        /// Loads the selected row into the editors, disabling them when no row is selected, the row
        /// is removed or an action is running. The early return still runs finally, so loading is
        /// always reset.
        /// </summary>
        private void SelectRow() {
            loading=true;
            try { PcAccess selected=SelectedRow(); bool enabled=selected!=null && !selected.Removed; chatMode.Enabled=enabled && !busy; fileMode.Enabled=enabled && !busy; mode.Enabled=enabled && !busy; hours.Enabled=enabled && !busy; if(!enabled)return; mode.SelectedIndex=selected.Mode; fileMode.SelectedIndex=selected.Files; chatMode.SelectedIndex=selected.Chat; hours.SelectedIndex=Array.IndexOf(AccessRules.Durations,selected.Hours); hours.Enabled=selected.Mode!=AccessMode.None&&!busy; }
            finally { loading=false; }
        }
        private void EditRow() {
            // Ignores changes made by code while loading, changes made while busy, and the -1
            // index a combo reports when it has no selection.
            PcAccess selected=SelectedRow(); if(loading || busy || selected==null || selected.Removed || mode.SelectedIndex<0 || hours.SelectedIndex<0 || fileMode.SelectedIndex<0 || chatMode.SelectedIndex<0)return;
            selected.Mode=mode.SelectedIndex;selected.Files=fileMode.SelectedIndex;selected.Chat=chatMode.SelectedIndex;selected.Hours=AccessRules.Durations[hours.SelectedIndex];
            // Updates only the selected item's cells instead of calling RefreshRows, so the
            // selection and editor focus survive. Session length is disabled and shown as a dash
            // when mode is None.
            list.SelectedItems[0].SubItems[2].Text=AccessRules.ModeName(selected.Mode); list.SelectedItems[0].SubItems[3].Text=selected.Mode==AccessMode.None?"—":AccessRules.DurationName(selected.Hours); list.SelectedItems[0].SubItems[4].Text=FileAccessPolicy.Name(selected.Files); list.SelectedItems[0].SubItems[5].Text=ChatAccessPolicy.Name(selected.Chat);hours.Enabled=!(selected.Mode==AccessMode.None);
            dirty=true;apply.Enabled=true;status.Text="Changes are not saved until you click Apply changes.";
        }
        private async Task Apply() {
            if(busy)return;
            // Runs on every row, removed ones included, against the installed flag before any
            // control is disabled.
            foreach(PcAccess r in rows)AccessRules.Validate(r,installed);
            // Locks every editor, the pause button and the removed-rows toggle while the save is
            // awaited.
            busy=true;apply.Enabled=incomingPause.Enabled=mode.Enabled=hours.Enabled=fileMode.Enabled=chatMode.Enabled=showRemoved.Enabled=false;
            // Hands the callback a new list built with Copy of each row. dirty is cleared only on
            // success, so after a failure Apply stays enabled for a retry.
            try { await save(rows.ConvertAll(r=>r.Copy()));dirty=false;status.Text="Access permissions saved. Session lengths apply to new connections."; }
            catch(Exception e){status.Text="Could not save all changes: "+e.Message;}
            finally { busy=false;incomingPause.Enabled=setPaused!=null;showRemoved.Enabled=true;SelectRow();apply.Enabled=dirty;list.Invalidate(); }
        }
    }
}
