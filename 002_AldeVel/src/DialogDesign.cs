/*
 * Builds setup dialogs at fixed, DPI-scaled sizes from small shared helpers. Prepare themes and
 * sizes a form, and Stack gives single-column tables whose rows the other helpers fill. Update
 * assembles the update dialog from caller-owned controls and gives some labels names.
 * UpdateReleaseInfo later finds those labels by name, so it only has an effect after Update has
 * run. DialogDesignTests drives the chat, permission and invitation windows with counting
 * callbacks and reads their private fields by reflection. It checks button states and callback
 * counts, saves screenshots, and checks that buttons still fit after the windows shrink.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>
    /// Keeps setup dialogs at one calm size on every machine and resolution.
    /// </summary>
    internal static class DialogDesign
    {
        /// <summary>
        /// Applies the theme first, so the font, colour and sizes set afterwards win over anything
        /// AppTheme.Apply assigns.
        /// </summary>
        internal static void Prepare(Form form, string title, Size size, Size minimum)
        {
            AppTheme.Apply(form);
            form.Text = "AldeVel — " + title;
            // Dpi mode with 96-DPI design dimensions makes WinForms scale the given sizes by the
            // screen DPI divided by 96, for example 1.5 on a 144-DPI display.
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.AutoScaleDimensions = new SizeF(96f, 96f);
            form.Font = AppTheme.Body;
            form.BackColor = AppTheme.Canvas;
            // ClientSize excludes the caption and borders, while MinimumSize limits the whole
            // window including them.
            form.ClientSize = size;
            form.MinimumSize = minimum;
            form.StartPosition = FormStartPosition.CenterParent;
        }
        /// <summary>
        /// Builds a one-column table with one row per entry in heights. A zero makes a 100 percent
        /// row that takes the remaining space, and any other value is a fixed pixel height. For
        /// example, Stack(0, 24) gives a stretching row above a 24-pixel row. Several zeros split
        /// the remainder equally. Controls added without a position fill the rows in order, so
        /// callers must add them top to bottom.
        /// </summary>
        internal static TableLayoutPanel Stack(params int[] heights)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = heights.Length,
                Margin = Padding.Empty,
                BackColor = Color.Transparent
            };
            foreach (int height in heights)
                panel.RowStyles.Add(new RowStyle(height == 0 ? SizeType.Percent : SizeType.Absolute,
                    height == 0 ? 100 : height));
            return panel;
        }
        /// <summary>
        /// Bold labels use the Ink colour and regular ones use Muted, which sets titles apart from
        /// captions. A new Font is created on every call. AutoEllipsis cuts off text that is too
        /// wide with an ellipsis.
        /// </summary>
        internal static Label Label(string text, int size = 10, bool bold = false)
        {
            return new Label
            {
                Text = text,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ForeColor = bold ? AppTheme.Ink : AppTheme.Muted,
                Margin = Padding.Empty,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }
        /// <summary>
        /// Returns a 52-pixel title row and a 34-pixel subtitle row. The title row is split into a
        /// 68-pixel artwork column and a stretching title column.
        /// </summary>
        internal static Control Header(string title, string subtitle)
        {
            var wrap = Stack(52, 34);
            var split = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Margin = Padding.Empty,
                BackColor = Color.Transparent
            };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The artwork is requested at 52 by 32 and anchored only to the left, so it sits at
            // the left edge of its 68-pixel cell.
            Control mark = ConsoleDesign.Artwork("imgMbInterlockOriginalVector", 52, 32);
            mark.Anchor = AnchorStyles.Left;
            // Added without a cell position, so the table places the mark in column 0 and the
            // title in column 1.
            split.Controls.Add(mark);
            split.Controls.Add(Label(title, 20, true));
            wrap.Controls.Add(split);
            wrap.Controls.Add(Label(subtitle, 10, false));
            return wrap;
        }
        /// <summary>
        /// An untitled console-style card with equal inner padding on all sides. Its 6-pixel top
        /// and bottom margins keep stacked cards apart.
        /// </summary>
        internal static AppCard Card(int pad = 18)
        {
            return new AppCard("")
            {
                ConsoleStyle = true,
                Padding = new Padding(pad),
                Margin = new Padding(0, 6, 0, 6)
            };
        }
        /// <summary>
        /// ConsoleDesign styling runs after AppTheme, so it can override it. The danger colour is
        /// set after both so neither can replace it.
        /// </summary>
        internal static void Button(Button b, bool primary = false, bool danger = false)
        {
            AppTheme.Button(b, primary);
            ConsoleDesign.Button(b, primary, null);
            if (danger) b.ForeColor = AppTheme.Error;
            b.MinimumSize = new Size(0, 38);
            b.Margin = new Padding(0, 4, 0, 4);
        }
        /// <summary>
        /// Lays out three columns: a fixed left cell, a stretching gap and a fixed right cell. The
        /// buttons go in the outer cells, and the middle cell stays free for the caller. Setting
        /// Dock to None and anchoring left and right makes each button stretch to its column width
        /// while keeping a 44-pixel height.
        /// </summary>
        internal static TableLayoutPanel Actions(Button left, Button right,
            int leftWidth = 150, int rightWidth = 180)
        {
            var actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                Margin = Padding.Empty
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, leftWidth));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, rightWidth));
            left.Dock = right.Dock = DockStyle.None;
            left.Height = right.Height = 44;
            left.Anchor = right.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            actions.Controls.Add(left, 0, 0);
            actions.Controls.Add(right, 2, 0);
            return actions;
        }
        /// <summary>
        /// Gives the list a small image list of 1-pixel-wide images that are rowHeight pixels tall,
        /// because a details ListView grows each row to fit its small image.
        /// </summary>
        internal static void List(SmoothListView list, int rowHeight = 54)
        {
            list.PremiumConsole = true;
            list.BorderStyle = BorderStyle.None;
            list.BackColor = AppTheme.Surface;
            list.ForeColor = AppTheme.Ink;
            list.Font = AppTheme.Body;
            list.StyleDesktopList(false);
            var rows = new ImageList
            {
                ImageSize = new Size(1, rowHeight),
                ColorDepth = ColorDepth.Depth32Bit
            };
            list.SmallImageList = rows;
            // The image list is created here and referenced only by the list, so it is disposed
            // together with the list.
            list.Disposed += delegate { rows.Dispose(); };
        }
        /// <summary>
        /// Assembles the update dialog around the controls passed in. The caller keeps those
        /// references and later updates the status, notes, progress and buttons. The installed flag
        /// chooses the edition text and the warning text.
        /// </summary>
        internal static void Update(Form form, Label status, TextBox notes,
            ProgressBar progress, Button action, Button close, bool installed)
        {
            Prepare(form, "Check for updates", new Size(800, 680),
                new Size(680, 620));
            form.MinimizeBox = false;
            // The rows, from top: header (82), metric cards (76), result card (96), a stretching
            // notes card, progress bar (18), warning text (48) and action row (50). The
            // Controls.Add calls below must follow this order.
            var wrap = Stack(new[] { 82, 76, 96, 0, 18, 48, 50 });
            wrap.Padding = new Padding(28, 18, 28, 20);
            form.Controls.Add(wrap);
            wrap.Controls.Add(Header("Check for updates",
                "Keep AldeVel up to date."));
            var metrics = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                BackColor = Color.Transparent
            };
            metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            for (int i = 0; i < 3; i++)
                metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,
                    100f / 3f));
            // Each metric value label is named, so that UpdateReleaseInfo can later replace the
            // "Checking…" text of updateChannel.
            metrics.Controls.Add(UpdateMetric("YOUR VERSION",
                UpdateTrust.Installed.ToString(), "updateCurrent"));
            metrics.Controls.Add(UpdateMetric("RELEASE CHANNEL", "Checking…",
                "updateChannel"));
            metrics.Controls.Add(UpdateMetric("EDITION",
                installed ? "Installed" : "Portable", "updateEdition"));
            wrap.Controls.Add(metrics);
            AppCard result = Card(16);
            var resultGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                BackColor = Color.Transparent
            };
            resultGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            resultGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58));
            resultGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Control resultMark = ConsoleDesign.Artwork("imgIconRefresh", 28, 28);
            resultMark.Anchor = AnchorStyles.Left;
            resultGrid.Controls.Add(resultMark);
            // A stretching status row above a 24-pixel row for release details.
            var resultText = Stack(new[] { 0, 24 });
            status.Dock = DockStyle.Fill;
            status.ForeColor = AppTheme.Ink;
            status.BackColor = Color.Transparent;
            status.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            status.TextAlign = ContentAlignment.MiddleLeft;
            resultText.Controls.Add(status);
            Label releaseInfo = Label("Release information appears after a successful check.", 9, false);
            // UpdateReleaseInfo looks this label up by this name to fill in the version and size.
            releaseInfo.Name = "updateRelease";
            resultText.Controls.Add(releaseInfo);
            resultGrid.Controls.Add(resultText);
            result.Controls.Add(resultGrid);
            wrap.Controls.Add(result);
            AppCard notesCard = Card(18);
            var notesStack = Stack(new[] { 34, 0 });
            notesStack.Controls.Add(Label("What's new", 11, true));
            notes.Multiline = true;
            notes.ReadOnly = true;
            notes.ScrollBars = ScrollBars.Vertical;
            notes.Dock = DockStyle.Fill;
            // The shared text-field style is applied first, then the border, font and colours are
            // overridden to fit the card.
            AppTheme.TextField(notes);
            notes.BorderStyle = BorderStyle.None;
            notes.Font = new Font("Segoe UI", 11f);
            notes.ForeColor = AppTheme.Ink;
            notes.BackColor = AppTheme.Surface;
            notesStack.Controls.Add(notes);
            notesCard.Controls.Add(notesStack);
            wrap.Controls.Add(notesCard);
            progress.Dock = DockStyle.Fill;
            progress.Margin = new Padding(0, 5, 0, 5);
            wrap.Controls.Add(progress);
            // The installed edition warns about the Windows approval prompt. The portable edition
            // warns that restarting ends remote sessions.
            wrap.Controls.Add(Label(installed
                ? "Installing may disconnect active sessions. Approve Windows to continue. AldeVel will reopen automatically."
                : "Restarting to update ends active remote sessions. Your saved devices and settings are kept.", 9, false));
            Button(close, false);
            Button(action, true);
            // Close goes in the 110-pixel left cell and the primary action in the 230-pixel right
            // cell. The "Signed updates" label then fills the middle cell.
            var actionRow = Actions(close, action, 110, 230);
            Label signedInfo = Label("Signed updates", 9, false);
            signedInfo.TextAlign = ContentAlignment.MiddleRight;
            signedInfo.Padding = new Padding(8, 0, 18, 0);
            actionRow.Controls.Add(signedInfo, 1, 0);
            wrap.Controls.Add(actionRow);
            // Escape clicks close.
            form.CancelButton = close;
            // Focus starts on close, so a key press does not trigger the primary action by
            // accident.
            form.Shown += delegate { close.Focus(); };
            // Recolours the status after each text change. Text that starts with "Could not"
            // (case-sensitive) or contains "too long" in any case turns the Error colour, for
            // example "Download took too long". Any other text goes back to Ink.
            status.TextChanged += delegate
            {
                status.ForeColor = status.Text.StartsWith("Could not")
                    || status.Text.IndexOf("too long",
                        StringComparison.OrdinalIgnoreCase) >= 0
                    ? AppTheme.Error
                    : AppTheme.Ink;
            };
        }
        /// <summary>
        /// Builds a small card with a 22-pixel caption row above a bold value. The value label
        /// carries the given name so it can be found later.
        /// </summary>
        private static Control UpdateMetric(string title, string value, string name)
        {
            var card = Card(12);
            card.Margin = new Padding(0, 4, 8, 8);
            var stack = Stack(new[] { 22, 0 });
            stack.Controls.Add(Label(title, 8, false));
            Label valueLabel = Label(value, 11, true);
            valueLabel.Name = name;
            stack.Controls.Add(valueLabel);
            card.Controls.Add(stack);
            return card;
        }

        /// <summary>
        /// Searches all nested children by control name and skips any label that is not found, such
        /// as on a form not built by Update. The size in bytes is divided twice by 1024 and shown
        /// with one decimal in the current culture. For example, 5,242,880 bytes becomes "5.0 MB",
        /// or "5,0 MB" where a comma is the decimal separator.
        /// </summary>
        internal static void UpdateReleaseInfo(Form form,
            VerifiedUpdate update, bool preview)
        {
            Control[] channel = form.Controls.Find("updateChannel", true);
            if (channel.Length > 0)
                channel[0].Text = preview ? "Private preview"
                    : "Public releases";
            Control[] release = form.Controls.Find("updateRelease", true);
            if (release.Length > 0)
                release[0].Text = "Version " + update.Release.version
                    + "  •  " + (update.Release.size / 1024.0
                    / 1024.0).ToString("0.0",
                        System.Globalization.CultureInfo.CurrentCulture)
                    + " MB";
        }
    }

    /// <summary>
    /// A dialog self-test. Any failed check throws and ends the run. RESULT.txt is written only
    /// when every step has passed.
    /// </summary>
    public static class DialogDesignTests
    {
        /// <summary>
        /// Instance non-public flags, used to reach the windows' private fields.
        /// </summary>
        private static readonly System.Reflection.BindingFlags Flags =
            System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.NonPublic;
        /// <summary>
        /// Reads a private field by name. A missing field makes GetField return null, which throws,
        /// and a wrong type fails the cast.
        /// </summary>
        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, Flags).GetValue(target);
        }
        private static void Check(bool ok, string text)
        {
            if (!ok) throw new Exception(text);
        }
        /// <summary>
        /// Shows the form and pumps messages so layout and painting finish before capture. The
        /// bitmap covers the whole window, borders included.
        /// </summary>
        private static void Shot(Form f, string path)
        {
            f.Show();
            Application.DoEvents();
            using (var bitmap = new Bitmap(f.Width, f.Height))
            {
                f.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(path);
            }
        }
        /// <summary>
        /// Bounds are in the parent's client coordinates, so the control must lie fully inside its
        /// parent. It must also be wider than 24 pixels and at least 25 pixels tall.
        /// </summary>
        private static void Fits(Control c)
        {
            Check(c.Parent.ClientRectangle.Contains(c.Bounds),
                "Clipped action: " + c.Text);
            Check(c.Width > 24 && c.Height >= 25,
                "Unusable action: " + c.Text);
        }
        /// <summary>
        /// Points Engine.InstalledRoot at a folder inside the output directory, then creates
        /// Engine.Root. The return value is the inbox callback count, which is 2 when open and
        /// decline each fire once.
        /// </summary>
        public static int Run(string output)
        {
            Directory.CreateDirectory(output);
            Engine.InstalledRoot = Path.Combine(output, "isolated-profile");
            Directory.CreateDirectory(Engine.Root);
            int calls = 0;
            // A pending conversation with one incoming and one outgoing message. The incoming text
            // contains a line break and link text for the transcript check.
            var chat = new ChatConversation
            {
                peerId = "public:" + new string('a', 64),
                name = "Anna’s PC",
                pending = true,
                received = 2,
                revision = 1,
                messages = new[]
                {
                    new ChatMessage { incoming = true,
                        text = "Can you help me open the file?\nhttps://remote-help.example",
                        at = 1803984120 },
                    new ChatMessage { incoming = false,
                        text = "Of course. Send it here or I can connect with your approval.",
                        at = 1803984180 }
                }
            };
            // The read state observes the chat before the inbox renders it.
            var readChats = new ChatReadState();
            readChats.Observe(chat);
            using (var inbox = new ChatInboxWindow(
                delegate(string id) { calls++;
                    Check(id == chat.peerId, "Chat target unchanged");
                    return System.Threading.Tasks.Task.FromResult(0); },
                delegate(string id) { calls++;
                    return System.Threading.Tasks.Task.FromResult(0); }))
            {
                inbox.Render(new[] { chat }, readChats);
                inbox.Show();
                Application.DoEvents();
                var unreadList = Field<SmoothListView>(inbox, "list");
                // Selects the first row and pumps messages so the selection handlers run before
                // open is checked.
                unreadList.Items[0].Selected = true;
                Application.DoEvents();
                Check(Field<Button>(inbox, "open").Enabled,
                    "Selected chat can open");
                Shot(inbox, Path.Combine(output, "incoming-chats.png"));
                Field<Button>(inbox, "open").PerformClick();
                Field<Button>(inbox, "decline").PerformClick();
                // Open and decline each fire their own callback once, which makes 2 calls.
                Check(calls == 2, "Allow and decline callbacks retained");
                // Shrinks the window and then checks that both buttons still fit inside their
                // parents.
                inbox.ClientSize = new Size(620, 430);
                Application.DoEvents();
                Fits(Field<Button>(inbox, "open"));
                Fits(Field<Button>(inbox, "decline"));
                Shot(inbox, Path.Combine(output,
                    "incoming-chats-small.png"));
            }
            string delivered = null;
            int files = 0;
            // The send callback keeps the text it receives, and the file callback counts its
            // calls.
            using (var window = new ChatWindow(chat,
                delegate(string text) { delivered = text;
                    return System.Threading.Tasks.Task.FromResult(0); },
                false, delegate { files++;
                    return System.Threading.Tasks.Task.FromResult(0); }))
            {
                Shot(window, Path.Combine(output, "chat.png"));
                var history = Field<ChatTranscript>(window, "history");
                Check(history.PlainText.Contains("https://remote-help.example"),
                    "Transcript retains messages and link text");
                Field<TextBox>(window, "message").Text = "Fixture message";
                Field<Button>(window, "send").PerformClick();
                Field<Button>(window, "sendFile").PerformClick();
                Check(delivered == "Fixture message" && files == 1,
                    "Send and file callbacks preserved");
                Check(Field<TextBox>(window, "message").Text == "",
                    "Sent message cleared");
                window.ClientSize = new Size(540, 500);
                Application.DoEvents();
                Fits(Field<Button>(window, "send"));
                Fits(Field<Button>(window, "sendFile"));
                Shot(window, Path.Combine(output, "chat-small.png"));
            }
            // The first device has unattended access with Hours 0 and file mode 1. The second has
            // app access for 4 hours.
            var permissions = new List<PcAccess>
            {
                new PcAccess { Pc = new TrustedPc { peerId = chat.peerId,
                    name = "Work PC", display = "*" }, Mode = AccessMode.Unattended,
                    Hours = 0, Files = 1, Chat = 0 },
                new PcAccess { Pc = new TrustedPc { peerId = "public:" +
                    new string('b', 64), name = "Anna’s PC",
                    display = "*" }, Mode = AccessMode.App, Hours = 4, Files = 0, Chat = 1 }
            };
            int saved = 0, paused = 0, bookmarks = 0;
            // The save callback checks that the first changed device now has file mode 2 and still
            // has unattended access with Hours 0.
            using (var window = new AccessPermissionsWindow(permissions, true,
                delegate(List<PcAccess> changes) { saved++;
                    Check(changes[0].Files == 2 && changes[0].Hours == 0
                        && changes[0].Mode == AccessMode.Unattended,
                        "Saving edited file mode preserves permanent screen access");
                    return System.Threading.Tasks.Task.FromResult(0); },
                false, delegate(bool value) { paused++;
                    return System.Threading.Tasks.Task.FromResult(0); },
                delegate(TrustedPc pc) { bookmarks++;
                    return System.Threading.Tasks.Task.FromResult(0); },
                delegate { return false; }))
            {
                Shot(window, Path.Combine(output, "permissions.png"));
                var devices = Field<SmoothListView>(window, "list");
                devices.Items[0].Selected = true;
                Application.DoEvents();
                // Saving the selected device must only bookmark it, with no call to the permission
                // save callback.
                window.SaveSelectedDevice().GetAwaiter().GetResult();
                Check(bookmarks == 1 && saved == 0,
                    "Bookmark does not grant access");
                // Choosing file mode index 2 and applying must save exactly once and then disable
                // apply.
                Field<ComboBox>(window, "fileMode").SelectedIndex = 2;
                Field<Button>(window, "apply").PerformClick();
                Application.DoEvents();
                Check(saved == 1 && !Field<Button>(window, "apply").Enabled,
                    "Permission apply completed");
                // Two pause toggles call the pause callback twice and leave the save count at 1.
                window.TogglePause().GetAwaiter().GetResult();
                window.TogglePause().GetAwaiter().GetResult();
                Check(paused == 2 && saved == 1,
                    "Pause is independent of grants");
                window.ClientSize = new Size(940, 640);
                Application.DoEvents();
                Fits(Field<Button>(window, "apply"));
                Shot(window, Path.Combine(output, "permissions-small.png"));
            }
            var desktopOnly = new List<PcAccess>
            {
                new PcAccess { Pc = permissions[0].Pc, Mode = AccessMode.App, Hours = 4 }
            };
            // With the second argument false, the mode list must offer only two choices.
            using (var window = new AccessPermissionsWindow(desktopOnly,
                false, delegate { return System.Threading.Tasks.Task.FromResult(0); },
                false, null, null, null))
            {
                Check(Field<ComboBox>(window, "mode").Items.Count == 2,
                    "Portable cannot offer sign-in grants");
            }
            // The invitation starts active but not online and with no guest, so connect must be
            // disabled.
            var ticket = new SupportTicket
            {
                id = "test-only",
                code = "472816903125",
                link = "https://example.invalid/test",
                active = true
            };
            int connects = 0;
            using (var window = new SupportInvitationWindow(ticket, null,
                delegate(string id) { connects++;
                    Check(id == "test-guest", "Support target retained");
                    return System.Threading.Tasks.Task.FromResult(0); }))
            {
                Shot(window, Path.Combine(output, "invitation-waiting.png"));
                Check(!Field<Button>(window, "connect").Enabled,
                    "Cannot connect before guest ready");
                // Marking the ticket online with a guest enables connect, which must pass
                // "test-guest" to the callback.
                ticket.online = true;
                ticket.guest = "test-guest";
                window.UpdateTicket(ticket);
                Field<Button>(window, "connect").PerformClick();
                Check(connects == 1, "Guest connection callback retained");
                Shot(window, Path.Combine(output, "invitation-ready.png"));
                // After the ticket becomes inactive, connect must be disabled again.
                ticket.active = false;
                window.UpdateTicket(ticket);
                Check(!Field<Button>(window, "connect").Enabled,
                    "Expired invitation cannot connect");
            }
            ViewerWindow.TestViewerChrome(output);
            AccessPermissionTests.Run(output);
            ViewerWindow.TestSendKeys(output);
            File.WriteAllText(Path.Combine(output, "RESULT.txt"),
                "Passed dialog actions, permission preservation, chat links, invitation states, resizing, viewer menu/control/recovery and fullscreen behaviour.");
            return calls;
        }
    }
}
