/*
 * Builds the About dialog: the product name, the version read from the assembly that holds
 * RemoteForm, a link that opens a website in the shell's default handler, and a Close button. The
 * controls sit in a single-column, four-row table. The Close button carries DialogResult.OK and is
 * both the accept and the cancel button, so Enter, Escape or a click all close the dialog with
 * that result.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
namespace AldeVel
{
    public sealed class AboutWindow : Form
    {
        public AboutWindow()
        {
            AppTheme.Apply(this);
            Text = "About AldeVel";
            ClientSize = new Size(420, 250);
            Font = new Font("Segoe UI", 10F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 4 };
            // Row heights: 48 for the title and 38 for the version line. The link row takes all
            // remaining height, and 40 is kept for the button.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Controls.Add(layout);
            layout.Controls.Add(new Label { Text = "AldeVel", Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 20, FontStyle.Bold), ForeColor = AppTheme.Ink }, 0, 0);
            Version version = typeof(RemoteForm).Assembly.GetName().Version;
            layout.Controls.Add(new Label
            {
                Text = "Version " + version.ToString(3) + " · Installed",
                Dock = DockStyle.Fill,
                ForeColor = AppTheme.Muted
            }, 0, 1);
            LinkLabel link = new LinkLabel { Text = "remote-tools.example", AutoSize = true, LinkColor = AppTheme.Ink, ActiveLinkColor = AppTheme.Muted, VisitedLinkColor = AppTheme.Ink, AccessibleName = "Visit remote-tools.example" };
            link.LinkClicked += delegate
            {
                // UseShellExecute must be true so the URL is handed to the shell's default
                // handler; otherwise it would be launched as an executable.
                try { Process.Start(new ProcessStartInfo("https://remote-tools.example") { UseShellExecute = true }); }
                catch (Exception error) { MessageBox.Show(this, "Could not open the website: " + error.Message, "AldeVel", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            layout.Controls.Add(link, 0, 2);
            // Anchor Right with no Left pins the fixed-size button to the right edge of its table
            // cell.
            ThemeButton close = new ThemeButton { Text = "Close", Width = 100, Height = 36, Anchor = AnchorStyles.Right, DialogResult = DialogResult.OK };
            AppTheme.Button(close, false, false);
            layout.Controls.Add(close, 0, 3);
            AcceptButton = close;
            CancelButton = close;
        }
    }
}
