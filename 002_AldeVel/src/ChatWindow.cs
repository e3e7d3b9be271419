/*
 * Chat dialog for one peer. It builds a transcript, a message box, a status label and Send / Send
 * file buttons. Typed text is checked by Valid and then passed to the supplied deliver delegate.
 * The optional transfer delegate backs the file button. Render redraws the transcript only when
 * the conversation's revision moves forward. A sending flag blocks overlapping sends and closing
 * while a delivery is awaited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Threading.Tasks;
namespace AldeVel
{
    public sealed class ChatWindow : Form
    {
        readonly ChatTranscript history;
        readonly TextBox message;
        readonly Label status;
        readonly Button send, sendFile;
        readonly ToolTip tips;
        readonly Func<string, Task> deliver;
        bool sending;
        ulong revision;
        bool passive;
        /// <summary>
        /// Returns passive, which comes from the incoming argument, so a window opened for an
        /// incoming chat appears without taking focus.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return passive; } }
        public ChatWindow(ChatConversation chat, Func<string, Task> deliver, bool incoming, Func<Task> transfer = null)
        {
            this.deliver = deliver;
            passive = incoming;
            history = new ChatTranscript(OpenWebLink); message = new TextBox(); status = new Label(); send = new ThemeButton(); sendFile = new ThemeButton(); tips = new ToolTip();
            DialogDesign.Prepare(this, "Chat with " + chat.name, new Size(720, 700), new Size(540, 500));
            StartPosition = FormStartPosition.CenterScreen;
            var outer = DialogDesign.Stack(new[] { 92, 0, 80, 58 }); outer.Padding = new Padding(24); Controls.Add(outer);
            outer.Controls.Add(DialogDesign.Header("Chat with " + chat.name, DeviceNumbers.For(chat.peerId) + " · Chat only — no screen or control access."));
            var historyCard = DialogDesign.Card(16); historyCard.Controls.Add(history); outer.Controls.Add(historyCard);
            // MaxLength counts characters, while Valid counts UTF-8 bytes, so short text can still
            // be refused: 1,000 characters of 3 bytes each are 3,000 bytes.
            var composerCard = DialogDesign.Card(12); message.Multiline = true; message.MaxLength = 2000; message.Dock = DockStyle.Fill;
            message.AccessibleName = "Chat message"; AppTheme.TextField(message); message.BorderStyle = BorderStyle.None; ConsoleDesign.Cue(message, "Write a message…"); composerCard.Controls.Add(message); outer.Controls.Add(composerCard);
            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = Padding.Empty };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            status.Text = "Enter to send · Shift+Enter for a new line"; status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft; status.Font = new Font("Segoe UI", 9); status.ForeColor = AppTheme.Muted; status.AutoEllipsis = true;
            send.Text = "Send"; send.Dock = DockStyle.Fill;
            sendFile.Text = "Send file"; sendFile.AccessibleName = "Send file to this chat device"; sendFile.Dock = DockStyle.Fill;
            DialogDesign.Button(send, true, false); DialogDesign.Button(sendFile, false, false);
            send.Margin = new Padding(10, 4, 0, 4);
            sendFile.Enabled = transfer != null;
            // The button stays disabled while the transfer runs. Failures are shown in the status
            // label and its tooltip. The button is re-enabled only if the form still exists.
            sendFile.Click += async (s, e) =>
            {
                sendFile.Enabled = false;
                try { if (transfer != null) await transfer(); }
                catch (Exception ex) { status.Text = ex.Message; tips.SetToolTip(status, ex.Message); }
                finally { if (!IsDisposed) sendFile.Enabled = transfer != null; }
            };
            actions.Controls.Add(status); actions.Controls.Add(sendFile); actions.Controls.Add(send); outer.Controls.Add(actions);
            send.Click += async (s, e) => await Send();
            // Enter without Shift sends. SuppressKeyPress keeps the newline out of the box, while
            // Shift+Enter still inserts one.
            message.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; await Send(); } };
            // Closing is refused while a delivery is awaited, so Send's finally block still finds
            // live controls to reset.
            FormClosing += (s, e) => { if (sending) e.Cancel = true; }; Disposed += (s, e) => tips.Dispose();
            Render(chat);
        }

        internal static bool TryWebLink(string text, out string url)
        {
            url = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            foreach (var ch in text) if (char.IsControl(ch)) return false;
            if (text.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) text = "https://" + text;
            Uri uri; if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || string.IsNullOrEmpty(uri.Host)) return false;
            url = uri.AbsoluteUri; return true;
        }
        void OpenWebLink(string text)
        {
            string url;
            if (!TryWebLink(text, out url)) { status.Text = "Only web links can be opened from chat."; return; }
            // UseShellExecute hands the URL to the shell, which opens it with the default handler.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { status.Text = "Could not open your default browser. Copy the link and open it manually."; tips.SetToolTip(status, status.Text); }
        }
        /// <summary>
        /// The text must have a non-whitespace character, be at most 2,000 UTF-8 bytes and contain
        /// no NUL character.
        /// </summary>
        internal static bool Valid(string text) { return !string.IsNullOrWhiteSpace(text) && Encoding.UTF8.GetByteCount(text) <= 2000 && text.IndexOf('\0') < 0; }
        async Task Send()
        {
            // The sending flag makes a second click or Enter a no-op while the first delivery is
            // still awaited.
            if (sending) return; var text = message.Text; if (!Valid(text)) { status.Text = "Enter a message up to 2,000 UTF-8 bytes."; return; }
            sending = true; send.Enabled = false;
            try
            {
                // The box is cleared only after deliver completes. If it throws, the text stays
                // for a retry, and the error goes to the status label, its tooltip and its
                // accessible description.
                await deliver(text); message.Clear();
                status.Text = "Delivered · Chat clears when AldeVel exits.";
            }
            catch (Exception ex)
            {
                status.Text = ex.Message; tips.SetToolTip(status, ex.Message);
                status.AccessibleDescription = ex.Message;
            }
            finally { sending = false; send.Enabled = true; message.Focus(); }
        }
        public void Render(ChatConversation chat) {
            // Skips when the stored revision is not older and the transcript already shows text.
            // With 5 stored, a chat at revision 5 is skipped and one at 6 redraws. An empty
            // transcript always draws, so the constructor's first call renders even at an equal
            // revision.
            if (revision >= chat.revision && history.PlainText.Length > 0) return;
            revision = chat.revision;
            history.Render(chat);
        }
    }
}
