/*
 * UI test for the inline PC description editor in the peer list, driven by a fixture snapshot and
 * a description store file in the given folder. Each step changes the form, pumps messages with
 * Application.DoEvents and reports a pass flag and label through check. It covers opening the
 * editor by click and F2, keeping a draft across refreshes, saving with Enter and on losing focus,
 * discarding with Escape, a save that fails on a locked file, column fit at minimum size, notes
 * keyed by identity, and saving on close. Screenshots are written to the output folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace AldeVel {
public sealed partial class RemoteForm {
internal static void TestDescriptions(string folder, string output, Action<bool, string> check) {
string path = Path.Combine(folder, "ui-descriptions.json");
PcDescriptionStore store = new PcDescriptionStore(path, "PC descriptions");
Snapshot snapshot = new Snapshot { mode = "public", state = "Running", peerId = "fixture-local" };
snapshot.peers = new Peer[] {
new Peer { peerId = "fixture-work", name = "Work PC", ip = "100.64.0.11", online = true },
new Peer { peerId = "fixture-family", name = "Family PC", online = false }
};
using (RemoteForm form = new RemoteForm(false, store, null)) {
form.Render(snapshot);
form.Show();
Application.DoEvents();
// The form keeps its minimum size until the later resize, so the column-fit check measures the
// tightest layout.
form.Size = form.MinimumSize;
Application.DoEvents();
check(form.peers.Columns.Count == 5 && form.peers.Columns[3].Text == "Description", "Description appears immediately after PC number");
form.peers.Items[0].Selected = true;
Rectangle cell = form.peers.Items[0].SubItems[3].Bounds;
// OnMouseClick is protected on Control, so reflection is used to simulate a click at a point
// inside the description cell.
MethodInfo mouseClick = typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic);
mouseClick.Invoke(form.peers, new object[] { new MouseEventArgs(MouseButtons.Left, 1, cell.X + 8, cell.Y + 8, 0) });
Application.DoEvents();
check(form.descriptionEditor.Visible && form.descriptionEditor.Focused && form.editingDescriptionId == "fixture-work", "Clicking the description cell opens an inline editor for the intended PC");
form.descriptionEditor.Text = "Office - upstairs";
// The name and address change while the edit is open; the new name is expected only after Enter
// ends the edit.
snapshot.peers[0].ip = "100.64.0.99";
snapshot.peers[0].name = "Renamed work PC";
form.Render(snapshot);
Application.DoEvents();
check(form.descriptionEditor.Visible && form.descriptionEditor.Text == "Office - upstairs" && form.descriptionEditor.Focused, "A network refresh while typing preserves the draft and keyboard focus");
DescriptionKey(form.descriptionEditor, Keys.Return);
check(form.editingDescriptionId == null && !form.descriptionEditor.Visible &&
new PcDescriptionStore(path, "PC descriptions").Get("fixture-work") == "Office - upstairs" &&
form.peers.Items[0].Text == "Renamed work PC", "Enter saves to disk and applies deferred name and address updates");
form.BeginDescriptionEdit(form.peers.Items[0]);
form.descriptionEditor.Text = "Discard this change";
DescriptionKey(form.descriptionEditor, Keys.Escape);
check(new PcDescriptionStore(path, "PC descriptions").Get("fixture-work") == "Office - upstairs" &&
form.peers.Items[0].SubItems[3].Text == "Office - upstairs", "Escape discards the draft and restores the saved description");
form.peers.Items[0].Selected = false;
form.peers.Items[1].Selected = true;
MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
keyDown.Invoke(form.peers, new object[] { new KeyEventArgs(Keys.F2) });
Application.DoEvents();
check(form.descriptionEditor.Visible && form.editingDescriptionId == "fixture-family", "F2 edits the selected PC even when it is offline");
form.descriptionEditor.Text = "Mum's laptop";
form.numberToConnect.Focus();
Application.DoEvents();
check(new PcDescriptionStore(path, "PC descriptions").Get("fixture-family") == "Mum's laptop" && !form.descriptionEditor.Visible, "Leaving the cell saves the description");
form.BeginDescriptionEdit(form.peers.Items[1]);
form.descriptionEditor.Text = "";
DescriptionKey(form.descriptionEditor, Keys.Return);
check(new PcDescriptionStore(path, "PC descriptions").Get("fixture-family") == "" &&
form.peers.Items[1].SubItems[3].Text == "Click to add...", "Clearing an inline cell removes its saved description");
form.BeginDescriptionEdit(form.peers.Items[0]);
form.descriptionEditor.Text = "Retain my draft";
// Opening the file with FileShare.None makes any save inside this block fail, which exercises the
// error path.
using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
DescriptionKey(form.descriptionEditor, Keys.Return);
check(form.editingDescriptionId == "fixture-work" && form.descriptionEditor.Text == "Retain my draft" &&
form.result.Text.Contains("Could not save"), "A failed save keeps the draft visible and reports the error");
}
// Escape after the failed save drops the unsaved draft.
DescriptionKey(form.descriptionEditor, Keys.Escape);
form.BeginDescriptionEdit(form.peers.Items[1]);
form.descriptionEditor.Text = "Family laptop - lounge";
DescriptionKey(form.descriptionEditor, Keys.Return);
int width = 0;
foreach (ColumnHeader column in form.peers.Columns) width += column.Width;
// Summing every column width guards against horizontal scrolling in the peer list.
check(width <= form.peers.ClientSize.Width && form.peers.Items[0].SubItems[3].Bounds.Right <= form.peers.ClientSize.Width, "All four columns fit at the minimum window size");
form.Preview(Path.Combine(output, "ui-descriptions-minimum.png"));
form.Show();
Application.DoEvents();
form.ClientSize = new Size(980, 840);
Application.DoEvents();
form.BeginDescriptionEdit(form.peers.Items[0]);
form.descriptionEditor.Text = "Office - upstairs";
form.Preview(Path.Combine(output, "ui-description-editing.png"));
form.Show();
Application.DoEvents();
// The open edit is finished before the peer list is replaced.
form.FinishDescriptionEdit(true);
// All three peers share one name and the order is swapped, so only the peer identifier can keep
// each note on its row; new-identity must show the placeholder.
snapshot.peers = new Peer[] {
new Peer { peerId = "fixture-family", name = "Same name", online = true },
new Peer { peerId = "fixture-work", name = "Same name", ip = "100.64.0.100", online = false },
new Peer { peerId = "new-identity", name = "Same name", online = true }
};
form.Render(snapshot);
Application.DoEvents();
check(form.peers.Items[0].SubItems[3].Text == "Family laptop - lounge" &&
form.peers.Items[1].SubItems[3].Text == "Office - upstairs" &&
form.peers.Items[2].SubItems[3].Text == "Click to add...", "Notes follow stable identities through reorder, rename and status changes; same-name new PCs inherit nothing");
form.BeginDescriptionEdit(form.peers.Items[1]);
form.descriptionEditor.Text = "Save on close";
// Closing with an edit still open must save it; the reopened form below reads the same file to
// confirm.
form.Close();
}
using (RemoteForm reopened = new RemoteForm(false, new PcDescriptionStore(path, "PC descriptions"), null)) {
// Rendering the last snapshot puts fixture-work at row 1, where the note saved on close should
// appear.
reopened.Render(snapshot);
check(reopened.peers.Items[1].SubItems[3].Text == "Save on close", "Closing and reopening saves the active edit and displays the persisted note");
}
}
}
}
