/*
 * Runs the guest side of a support session. Run marks the session active, points the engine at a
 * new per-run folder under local app data, passes Engine.Root to Engine.Protect and turns off the
 * session log, all before the join dialog opens. The remote form starts only when the dialog
 * returns OK. The dialog cleans up the typed code and redeems it through an Engine call. It then
 * stores the returned ticket and the derived service settings in QuickSupport's static fields, so
 * these are set before RemoteForm runs.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>Support-invited guest mode. It never prompts to install permanent access.</summary>
    public static class QuickSupport
    {
        public const string Service = "https://support-relay.example/";
        public static bool Active; public static SupportTicket Ticket; public static ServiceSettings Settings;
        public static int Run()
        {
            Active = true;
            // Formatting a new GUID with "N" gives 32 hex digits and no hyphens, so each run gets
            // its own session folder.
            Engine.InstalledRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MBQuickSupport", "Sessions", Guid.NewGuid().ToString("N"));
            Engine.Protect(Engine.Root);
            SessionLog.Enabled = false;
            // If the dialog is cancelled or closed, Run returns 0 without starting the remote
            // form.
            using (var join = new QuickSupportJoin()) { if (join.ShowDialog() != DialogResult.OK) return 0; }
            Application.Run(new RemoteForm(true));
            return 0;
        }
    }

    public sealed class QuickSupportJoin : Form
    {
        private readonly TextBox code = new TextBox(); private readonly Label status = new Label(); private readonly Button join = new ThemeButton();
        public QuickSupportJoin()
        {
            AppTheme.Apply(this);
            Text = "MB Quick Support — private preview"; Font = AppTheme.Body; ClientSize = new Size(560, 300); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            var stack = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), RowCount = 5, ColumnCount = 1 };
            int[] rows = { 54, 44, 48, 65, 40 };
            foreach (int height in rows) stack.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            Controls.Add(stack);
            stack.Controls.Add(new Label { Text = "MB Quick Support", Font = new Font("Segoe UI", 21, FontStyle.Bold), ForeColor = AppTheme.Accent, Dock = DockStyle.Fill });
            stack.Controls.Add(new Label { Text = "Enter the 12-digit code given by the person helping you.", Dock = DockStyle.Fill });
            // MaxLength 16 leaves room for 12 digits plus separators. For example,
            // "123-456-789-012" is 15 characters.
            code.MaxLength = 16; code.Font = new Font("Consolas", 18); code.Dock = DockStyle.Fill; AppTheme.TextField(code); stack.Controls.Add(code);
            status.Text = "No permanent access is installed. Only join someone you trust."; status.Dock = DockStyle.Fill; stack.Controls.Add(status);
            join.Text = "Join support session"; join.Dock = DockStyle.Fill;
            join.Click += async (s, e) => {
                // Disabling the button stops a second redeem from starting while one is still
                // pending. The finally block turns it back on unless the form is gone.
                join.Enabled = false;
                try
                {
                    // Only spaces and hyphens are removed, so "123 456-789 012" becomes
                    // "123456789012". Any other character stays and fails the check below.
                    string digits = code.Text.Replace(" ", "").Replace("-", "");
                    // The thrown message reaches the user through the catch block, which writes it
                    // to the status label.
                    if (!Regex.IsMatch(digits, "^[0-9]{12}$")) throw new IOException("Enter all 12 digits.");
                    SupportTicket ticket;
                    using (var client = new Engine((string)null))
                        ticket = await client.Call<SupportTicket>(new { command = "support-redeem", code = digits });
                    // The form can be closed while the redeem is awaited. Returning here keeps a
                    // closed dialog from setting shared state or a result.
                    if (IsDisposed) return;
                    QuickSupport.Ticket = ticket;
                    // The ticket's token becomes the enrollment key for the fixed service URL.
                    QuickSupport.Settings = new ServiceSettings { url = QuickSupport.Service, enrollmentKey = ticket.token };
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception x) { status.Text = x.Message; }
                finally { if (!IsDisposed) join.Enabled = true; }
            };
            stack.Controls.Add(join);
        }
    }
}
