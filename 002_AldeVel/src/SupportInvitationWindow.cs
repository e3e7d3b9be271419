/*
 * Shows an operator the code and link of a support invitation and tracks the invitation's status.
 * A timer sends support-status through the engine every 3 seconds. Each reply goes to
 * UpdateTicket, which keeps the ticket field, the Connect button and the status text in step.
 * Polling stops once the ticket is no longer active. Connect passes the latest ticket's guest to
 * the caller's open callback. Ending the invitation sends support-end for the initial id, whether
 * it is ended with the button or by closing the window.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace AldeVel
{
    /// <summary>Operator-side invitation. The guest still approves the session on their PC.</summary>
    public sealed class SupportInvitationWindow : Form
    {
        private readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
        private readonly Label status = new Label();
        private readonly Button connect = new ThemeButton();
        /// <summary>
        /// The timer keeps ticking while a status call is still awaited. This flag makes those
        /// ticks skip, so status calls never overlap.
        /// </summary>
        private bool busy;
        private SupportTicket ticket;
        private readonly Engine engine;

        public SupportInvitationWindow(SupportTicket initial, Engine client, Func<string, Task> open)
        {
            ticket = initial;
            engine = client;
            DialogDesign.Prepare(this, "Create support invitation", new Size(720, 600), new Size(600, 570));
            var layout = DialogDesign.Stack(94, 156, 54, 74, 84, 56);
            layout.Padding = new Padding(24);
            Controls.Add(layout);
            layout.Controls.Add(DialogDesign.Header("Create support invitation", "Invite someone for one temporary support session."));
            var codeCard = DialogDesign.Card(18);
            var labelStack = DialogDesign.Stack(26, 0, 28);
            labelStack.Controls.Add(DialogDesign.Label("INVITATION CODE", 9, true));
            // A space goes after each group of three digits that has another digit after it. So
            // "123456789012" shows as "123 456 789 012" with no trailing space. A null code shows
            // as empty.
            var field = new TextBox { ReadOnly = true, Text = Regex.Replace(initial.code ?? "", "([0-9]{3})(?=[0-9])", "$1 "), Font = new Font("Segoe UI", 27, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = HorizontalAlignment.Center, AccessibleName = "Invitation code" };
            AppTheme.TextField(field);
            field.BorderStyle = BorderStyle.None;
            labelStack.Controls.Add(ConsoleDesign.Input(field));
            labelStack.Controls.Add(DialogDesign.Label("Code expires after 15 minutes", 9, false));
            codeCard.Controls.Add(labelStack);
            layout.Controls.Add(codeCard);
            var copy = new ThemeButton { Text = "Copy invitation link", Dock = DockStyle.Fill };
            DialogDesign.Button(copy);
            copy.Click += (s, e) => { try { Clipboard.SetText(initial.link); } catch (Exception x) { status.Text = x.Message; } };
            layout.Controls.Add(copy);
            layout.Controls.Add(DialogDesign.Label("Send the code or link to someone you trust. They download Quick Support and approve access. The session lasts at most one hour.", 10, false));
            var statusCard = DialogDesign.Card(18);
            status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft;
            status.Font = new Font("Segoe UI", 11, FontStyle.Bold); status.ForeColor = AppTheme.Accent;
            statusCard.Controls.Add(status);
            layout.Controls.Add(statusCard);
            connect.Text = "Connect to guest"; DialogDesign.Button(connect, true); connect.Enabled = false;
            // Once the callback finishes or fails, the button comes back on only if the latest
            // ticket is still active and online.
            connect.Click += async (s, e) => { connect.Enabled = false; try { await open(ticket.guest); } catch (Exception x) { status.Text = x.Message; } finally { if (!IsDisposed) connect.Enabled = ticket.active && ticket.online; } };
            var end = new ThemeButton { Text = "End invitation" }; DialogDesign.Button(end, false, true);
            // A successful end closes the form. Closing raises the FormClosed handler below, which
            // sends support-end a second time and ignores any error it gets.
            end.Click += async (s, e) => { try { await engine.Call<object>(new { command = "support-end", id = initial.id }); Close(); } catch (Exception x) { status.Text = x.Message; } };
            layout.Controls.Add(DialogDesign.Actions(end, connect, 178, 220));
            // Running this before polling starts shows the initial status right away instead of
            // after the first 3-second tick.
            UpdateTicket(initial);
            poll.Interval = 3000;
            poll.Tick += async (s, e) => {
                if (busy) return; busy = true;
                try {
                    ticket = await engine.Call<SupportTicket>(new { command = "support-status", id = initial.id });
                    // The ticket field changes even if the form has closed. The UI and timer are
                    // only touched while the form still exists.
                    if (!IsDisposed) { UpdateTicket(ticket); if (!ticket.active) poll.Stop(); }
                } catch (Exception x) { if (!IsDisposed) status.Text = x.Message; } finally { busy = false; }
            };
            // Without an engine the timer never starts, and the display keeps the initial ticket's
            // state.
            if (engine != null) poll.Start();
            // Disposing the timer first stops any further ticks. Errors from the final support-end
            // are ignored because the window is already closed.
            FormClosed += async (s, e) => { poll.Dispose(); try { await engine.Call<object>(new { command = "support-end", id = initial.id }); } catch { } };
        }

        /// <summary>
        /// Also called by the polling timer, and the ticket it stores is the one the Connect
        /// handler reads.
        /// </summary>
        internal void UpdateTicket(SupportTicket value)
        {
            ticket = value;
            connect.Enabled = value.active && value.online;
            // Active and online shows Success, active but not online shows Accent, and inactive
            // shows Muted.
            status.ForeColor = value.active ? value.online ? AppTheme.Success : AppTheme.Accent : AppTheme.Muted;
            // Inactive is checked first, then online. An empty guest means no one has joined yet,
            // and a guest that is set but not online means the guest is still joining.
            status.Text = !value.active ? "Invitation ended or expired." : value.online ? "Guest ready. Click Connect; they will approve on their PC." : string.IsNullOrEmpty(value.guest) ? "Waiting for the guest…" : "Guest joining…";
        }
    }
}
