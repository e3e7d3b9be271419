/*
 * Shows a session's file transfers in a list that is refreshed in place, and lets the user cancel,
 * retry, pause or resume the selected transfer through delegates passed in by the caller. Render
 * turns each FileTransfers snapshot into rows and then calls Selection, which decides which
 * buttons are enabled from the selected transfer's state and the actionBusy flag. Button handlers
 * set actionBusy, await the matching delegate and clear it in finally, so at most one request per
 * window is running. SetSend and ChooseDevice let the owner wire the header buttons, and TestQueue
 * exercises the whole flow against stub delegates.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel
{
public sealed class TransfersWindow : Form
{
private readonly SmoothListView list = new SmoothListView();
private readonly Label details = new Label(), destination = new Label(), summary = new Label();
private readonly Button send = new ThemeButton(), cancelButton = new ThemeButton(), retryButton = new ThemeButton(), pauseButton = new ThemeButton();
/// <summary>
/// Maps each transfer's key to its list row, so repeated Render calls update existing rows instead
/// of rebuilding the list, which keeps the user's selection.
/// </summary>
private readonly Dictionary<string, ListViewItem> rows = new Dictionary<string, ListViewItem>();
/// <summary>
/// The cancel delegate is always supplied, while retry and pause may be null; a null delegate
/// leaves its button disabled in Selection.
/// </summary>
private readonly Func<string, Task> cancel, retry;
private readonly Func<string, bool, Task> pause;
private Action sendAction;
/// <summary>
/// True while a cancel, retry or pause request is awaiting; Selection disables every action button
/// during that time.
/// </summary>
private bool actionBusy;
/// <summary>
/// Invoked by the "Save device…" button when set; nothing happens while it is null.
/// </summary>
public Action ChooseDevice;
public TransfersWindow(Func<string, Task> cancel, Func<string, Task> retry = null, Func<string, bool, Task> pause = null)
{
	this.cancel = cancel; this.retry = retry; this.pause = pause; AppTheme.Apply(this);
	Text = "AldeVel - File transfers"; ClientSize = new Size(980, 560); MinimumSize = new Size(800, 460); Font = new Font("Segoe UI", 10F); BackColor = AppTheme.Surface; StartPosition = FormStartPosition.CenterParent;
	var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 5 };
	root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); Controls.Add(root);
	var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 }; header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
	send.Text = "Add files…"; send.Dock = DockStyle.Fill; destination.Dock = DockStyle.Fill; destination.TextAlign = System.Drawing.ContentAlignment.MiddleLeft; destination.AutoEllipsis = true; header.Controls.Add(send); var choose = new ThemeButton { Text = "Save device…", Dock = DockStyle.Fill }; choose.Click += delegate { if (ChooseDevice != null) ChooseDevice(); }; header.Controls.Add(choose); header.Controls.Add(destination); root.Controls.Add(header, 0, 0);
	send.Click += delegate { if (sendAction != null) sendAction(); }; summary.Dock = DockStyle.Fill; summary.ForeColor = AppTheme.Muted; root.Controls.Add(summary, 0, 1);
	list.Dock = DockStyle.Fill; list.View = View.Details; list.FullRowSelect = true; list.MultiSelect = false; list.HideSelection = false; list.BackColor = AppTheme.Surface; list.ForeColor = AppTheme.Ink; list.BorderStyle = BorderStyle.None;
	foreach (ColumnHeader c in new[] { new ColumnHeader { Text = "File", Width = 200 }, new ColumnHeader { Text = "PC", Width = 150 }, new ColumnHeader { Text = "Direction", Width = 90 }, new ColumnHeader { Text = "Status", Width = 105 }, new ColumnHeader { Text = "Progress", Width = 215 }, new ColumnHeader { Text = "Speed", Width = 110 } }) list.Columns.Add(c);
	// A 1×32 small image list makes each details-view row 32 pixels tall; it is disposed together
	// with the form.
	list.StyleDesktopList(false); var rowHeight = new ImageList { ImageSize = new Size(1, 32) }; list.SmallImageList = rowHeight; Disposed += delegate { rowHeight.Dispose(); }; list.SelectedIndexChanged += delegate { Selection(); }; root.Controls.Add(list, 0, 2);
	details.Dock = DockStyle.Fill; details.AutoEllipsis = true; details.Padding = new Padding(0, 8, 0, 0); root.Controls.Add(details, 0, 3);
	var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft }; cancelButton.Text = "Cancel selected"; retryButton.Text = "Retry selected"; pauseButton.Text = "Pause"; foreach (Button b in new[] { cancelButton, retryButton, pauseButton }) { b.Size = new Size(145, 34); actions.Controls.Add(b); } root.Controls.Add(actions, 0, 4);
	// The pause button sends true to pause and false to resume, chosen by whether the selected
	// transfer's state is currently "Paused".
	cancelButton.Click += async delegate (object s, EventArgs e) { await Act(false); }; retryButton.Click += async delegate (object s, EventArgs e) { await Act(true); }; pauseButton.Click += async delegate (object s, EventArgs e) {
		var f = Selected; if (f == null || actionBusy || pause == null) return;
		// Calling Selection right after setting the flag disables the buttons before the await, so
		// a second click cannot start an overlapping request.
		actionBusy = true; Selection();
		try { await pause(f.id, f.state != "Paused"); }
		catch (Exception ex) { MessageBox.Show(this, ex.Message, "File transfer", MessageBoxButtons.OK, MessageBoxIcon.Information); }
		finally { actionBusy = false; Selection(); }
	};
	Render(null);
}
/// <summary>
/// Drives a real window with stub delegates that record the id or flag they receive, and reports
/// each expectation through check with a description. The licence part checks that Ensure creates a
/// component licence file and does not overwrite a notices file the user has changed.
/// </summary>
internal static void TestQueue(Action<bool, string> check, string output)
{
	string cancelled = null, retried = null; bool? paused = null;
	using (var window = new TransfersWindow(id => { cancelled = id; return Task.FromResult(true); }, id => { retried = id; return Task.FromResult(true); }, (id, value) => { paused = value; return Task.FromResult(true); }))
	{
		var queued = new FileTransfer { id = "queued", name = "Queued.zip", peer = "Test PC", direction = "Sending", state = "Queued", size = 1024 };
		var failed = new FileTransfer { id = "failed", name = "Retry.txt", peer = "Test PC", direction = "Sending", state = "Failed", retryable = true };
		var files = new FileTransfers { items = new[] { queued, failed } };
		window.Render(files); window.Show(); Application.DoEvents(); window.list.Items[0].Selected = true; Application.DoEvents();
		check(window.cancelButton.Enabled && !window.retryButton.Enabled, "Queued transfer can be cancelled");
		window.cancelButton.PerformClick(); check(cancelled == "queued", "Cancel targets the selected transfer");
		// Rendering the same snapshot again must reuse the keyed rows, so the selection made
		// earlier survives the refresh.
		window.Render(files); check(window.list.SelectedItems.Count == 1 && window.list.Items.Count == 2, "Polling preserves queue selection and rows");
		window.list.Items[0].Selected = false; window.list.Items[1].Selected = true; Application.DoEvents();
		check(window.retryButton.Enabled && !window.cancelButton.Enabled, "Failed send offers retry");
		window.retryButton.PerformClick(); check(retried == "failed", "Retry targets the selected transfer");
		var resumable = new FileTransfer { id = "resume", name = "Large.zip", peer = "Test PC", direction = "Sending", state = "Sending", resumable = true };
		window.Render(new FileTransfers { items = new[] { resumable } }); window.list.Items[0].Selected = true; Application.DoEvents();
		check(window.pauseButton.Enabled && window.pauseButton.Text == "Pause", "Resumable transfer offers pause");
		window.pauseButton.PerformClick(); check(paused == true, "Pause targets active send");
		resumable.state = "Paused"; window.Render(new FileTransfers { items = new[] { resumable } });
		check(window.pauseButton.Text == "Resume" && window.cancelButton.Enabled, "Paused transfer offers resume and cancel");
		window.pauseButton.PerformClick(); check(paused == false, "Resume targets paused send");
		resumable.resumable = false; window.Render(new FileTransfers { items = new[] { resumable } }); check(!window.pauseButton.Enabled, "Legacy transfer cannot pause");
		window.Close();
	}
	var licence = System.IO.Path.Combine(output, "licence-fixture"); System.IO.Directory.CreateDirectory(licence);
	LicenceDocuments.Ensure(licence);
	check(System.IO.File.Exists(System.IO.Path.Combine(licence, "licenses", "github.com__Microsoft__go-winio@v0.6.2", "LICENSE")), "Portable update supplies current component licence");
	var notices = System.IO.Path.Combine(licence, "THIRD-PARTY-NOTICES.txt"); System.IO.File.WriteAllText(notices, "user changes"); LicenceDocuments.Ensure(licence);
	check(System.IO.File.ReadAllText(notices) == "user changes", "Licence refresh preserves modified documents");
}
/// <summary>
/// Yields a transfer only when exactly one row is selected; with no selection it returns null.
/// </summary>
FileTransfer Selected { get { return list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag as FileTransfer : null; } }
void Selection()
{
	// The pause button reads "Resume" only for a selected transfer in the "Paused" state.
	var f = Selected; pauseButton.Text = f == null || f.state != "Paused" ? "Pause" : "Resume";
	// Pausing needs a pause delegate and an outgoing, resumable transfer that FileDisplay.Busy
	// reports as busy; a legacy transfer with resumable false stays disabled.
	pauseButton.Enabled = !actionBusy && pause != null && f != null && f.direction == "Sending" && f.resumable && FileDisplay.Busy(f);
	cancelButton.Enabled = !actionBusy && cancel != null && FileDisplay.Busy(f); retryButton.Enabled = !actionBusy && retry != null && f != null && f.retryable;
	// The clipboard hint appears only for a transfer with a non-empty clipboardId that is no
	// longer busy.
	details.Text = f == null ? "Select a transfer for details. Up to 32 files can wait in the send queue. Closing this window keeps transfers running." : FileDisplay.Describe(f) + (f.clipboardId != null && f.clipboardId != "" && !FileDisplay.Busy(f) ? "\r\nTo retry a clipboard transfer, copy and paste the files again." : "");
}
/// <summary>
/// Cancels the selected transfer by id, or retries it when again is true; a failure is shown in a
/// message box and the buttons are re-enabled in finally.
/// </summary>
async Task Act(bool again)
{
	var f = Selected; if (f == null || actionBusy) return;
	actionBusy = true; Selection();
	try { if (again) await retry(f.id); else await cancel(f.id); }
	catch (Exception ex) { MessageBox.Show(this, ex.Message, "File transfer", MessageBoxButtons.OK, MessageBoxIcon.Information); }
	finally { actionBusy = false; Selection(); }
}
public void SetSend(Action action, string pc, bool enabled)
{
	// With enabled false, the stored action is still kept, but the button is greyed out and the
	// label asks the user to pick a PC.
	sendAction = action; send.Enabled = enabled; destination.Text = enabled ? "To: " + pc : "Select a PC in the main window to add files.";
}
public void Render(FileTransfers files)
{
	// A null snapshot clears the list. When items is null, the older incoming and outgoing fields
	// are used instead, keeping only the ones that are not null, which gives zero to two rows.
	var items = files == null ? new FileTransfer[0] : files.items ?? new[] { files.incoming, files.outgoing }.Where(f => f != null).ToArray();
	var keys = new HashSet<string>();
	int active = 0, done = 0;
	for (int i = 0; i < items.Length; i++)
	{
		// Transfers without an id are keyed by their position, for example "legacy-1", so their
		// rows are matched by order rather than identity.
		var f = items[i]; var key = string.IsNullOrEmpty(f.id) ? "legacy-" + i : f.id; keys.Add(key);
		if (FileDisplay.Busy(f)) active++; if (f.state == "Completed") done++;
		ListViewItem row;
		// New rows start with six empty cells, one for each column, so the cell loop below can
		// index SubItems 0 to 5.
		if (!rows.TryGetValue(key, out row)) { row = new ListViewItem(new[] { "", "", "", "", "", "" }); rows[key] = row; list.Items.Add(row); }
		// The Tag is replaced on every render, so Selected and Selection always read the latest
		// snapshot of the transfer.
		row.Tag = f;
		// The percentage is added only when size is above zero, so there is no division by zero.
		// For example, 512 of 1024 bytes shows "(50%)", and Math.Min keeps an overshooting count
		// at 100%.
		var progress = FileDisplay.Bytes(f.done) + " / " + FileDisplay.Bytes(f.size); if (f.size > 0) progress += " (" + Math.Min(100, 100.0 * f.done / f.size).ToString("0") + "%)";
		string[] cells = { f.name, f.peer, f.direction, f.state, progress, f.speed > 0 && FileDisplay.Busy(f) ? FileDisplay.Bytes(f.speed) + "/s" : "—" };
		// Only cells whose text differs are written, so unchanged subitems are not touched.
		for (int c = 0; c < cells.Length; c++) if (row.SubItems[c].Text != cells[c]) row.SubItems[c].Text = cells[c];
	}
	// The stale keys are copied to an array before removing them, because removing entries from
	// the dictionary while enumerating its Keys would throw.
	foreach (var key in rows.Keys.Where(k => !keys.Contains(k)).ToArray()) { list.Items.Remove(rows[key]); rows.Remove(key); }
	summary.Text = active + " active / queued · " + done + " completed · Recent transfers from this app session";
	// Re-evaluates the buttons, because the selected row's transfer may have changed state or been
	// removed.
	Selection();
}
}
}
