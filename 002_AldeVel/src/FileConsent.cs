using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>Shown while an accepted file arrives: where it goes, how much has arrived, and Decline,
    /// which stops the transfer and removes what arrived.</summary>
    public sealed class FileConsent : Form
    {
        readonly FileTransfer job;
        readonly string path;
        readonly Func<Task> decline;
        readonly Label progress = new Label { Dock = DockStyle.Fill, ForeColor = AppTheme.Muted };
        readonly Button stop = new ThemeButton { Text = "Decline", Size = new Size(110, 34), Anchor = AnchorStyles.Right };
        readonly Timer watch = new Timer { Interval = 500 };
        bool declining;

        public FileConsent(FileTransfer job, string path, bool automatic, Func<Task> decline, bool trusted)
        {
            this.job = job; this.path = path; this.decline = decline;
            AppTheme.Apply(this);
            Text = "AldeVel - Receiving a file"; ClientSize = new Size(560, 220); BackColor = AppTheme.Surface;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 4, ColumnCount = 1 };
            foreach (int h in new[] { 48, 48, 40, 42 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            root.Controls.Add(new Label { Text = job.peer + (trusted ? " (trusted PC)" : "") + " is sending " + job.name + " (" + FileDisplay.Bytes(job.size) + ")", Dock = DockStyle.Fill, AutoEllipsis = true }, 0, 0);
            root.Controls.Add(new Label { Text = (automatic ? "Saving automatically to " : "Saving to ") + path, Dock = DockStyle.Fill, AutoEllipsis = true }, 0, 1);
            root.Controls.Add(progress, 0, 2);
            root.Controls.Add(stop, 0, 3);
            Controls.Add(root);
            stop.Click += async delegate
            {
                if (declining) return;
                declining = true; stop.Enabled = false; watch.Stop();
                try { await this.decline(); } finally { if (!IsDisposed) Close(); }
            };
            watch.Tick += delegate { Check(); };
            FormClosed += delegate { watch.Dispose(); };
        }

        /// <summary>Starts following the file as it arrives; the window closes itself once it is complete.</summary>
        public Task Watch()
        {
            Check();
            watch.Start();
            return Task.FromResult(0);
        }

        void Check()
        {
            long arrived = File.Exists(path) ? job.size : File.Exists(path + ".aldevel-part") ? new FileInfo(path + ".aldevel-part").Length : 0;
            progress.Text = FileDisplay.Bytes(arrived) + " of " + FileDisplay.Bytes(job.size) + " received";
            if (File.Exists(path) && !declining && Visible) { watch.Stop(); Close(); }
        }
    }
}
