using System;
using System.Drawing;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>Shown while the helper checks the part of a file that is already on this PC before it resumes.
    /// Cancel stops the check; Dismiss closes the window when the check is over.</summary>
    public sealed class FileHashWindow : Form
    {
        readonly Action cancel;
        bool dismissed;

        public FileHashWindow(Action cancel)
        {
            this.cancel = cancel;
            AppTheme.Apply(this);
            Text = "AldeVel - Checking the file"; ClientSize = new Size(420, 140); BackColor = AppTheme.Surface;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 2, ColumnCount = 1 };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.Controls.Add(new Label { Text = "Checking the part of the file that is already on this PC…", Dock = DockStyle.Fill }, 0, 0);
            var stop = new ThemeButton { Text = "Cancel", Size = new Size(110, 34), Anchor = AnchorStyles.Right };
            stop.Click += delegate { Close(); };
            root.Controls.Add(stop, 0, 1);
            Controls.Add(root);
            CancelButton = stop;
            FormClosed += delegate { if (!dismissed && this.cancel != null) this.cancel(); };
        }

        public void Dismiss() { dismissed = true; Close(); }
    }
}
