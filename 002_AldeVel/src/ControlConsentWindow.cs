using System;
using System.Drawing;
using System.Windows.Forms;

namespace AldeVel
{
    // Host-side prompt: allow or decline mouse and keyboard control for the viewing PC.
    public sealed class ControlConsentWindow : Form
    {
        public readonly Button AllowControl = new ThemeButton(), DeclineControl = new ThemeButton();
        bool decided;

        public ControlConsentWindow(string peer, Action allow, Action decline)
        {
            AppTheme.Apply(this);
            Text = "AldeVel - Allow control?"; ClientSize = new Size(560, 240); Font = new Font("Segoe UI", 10F); BackColor = AppTheme.Surface;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; TopMost = true; StartPosition = FormStartPosition.CenterScreen;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 3 };
            foreach (int height in new[] { 44, 84, 46 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            Controls.Add(root);
            root.Controls.Add(new Label { Text = peer + " asks to control this PC", Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold) }, 0, 0);
            root.Controls.Add(new Label { Text = "They could use your mouse and keyboard on the shared screen.\r\nPress Ctrl+Shift+F12 or \"Stop control\" to take it back at any time.", Dock = DockStyle.Fill, ForeColor = AppTheme.Muted }, 0, 1);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            AllowControl.Text = "Allow control"; AllowControl.Size = new Size(160, 36); DeclineControl.Text = "Decline"; DeclineControl.Size = new Size(110, 36);
            buttons.Controls.Add(AllowControl); buttons.Controls.Add(DeclineControl); root.Controls.Add(buttons, 0, 2);
            AcceptButton = DeclineControl; CancelButton = DeclineControl;
            AllowControl.Click += delegate { decided = true; Close(); allow(); };
            DeclineControl.Click += delegate { Close(); };
            FormClosed += delegate { if (!decided) { decided = true; decline(); } };
        }

        // Closes the prompt without answering (the request ended or was answered elsewhere).
        public void Dismiss() { decided = true; Close(); }
    }
}
