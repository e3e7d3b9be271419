using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>A small window that follows a clipboard file transfer; <see cref="Tick"/> refreshes it.</summary>
    internal sealed class ClipboardProgressForm : Form
    {
        readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        readonly string caption;
        int ticks;

        public ClipboardProgressForm(string caption)
        {
            this.caption = caption;
            Text = "AldeVel - Files clipboard"; ClientSize = new Size(380, 80); FormBorderStyle = FormBorderStyle.FixedToolWindow; StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(status); status.Text = caption;
        }

        public Task Tick()
        {
            if (!IsDisposed) status.Text = caption + new string('.', ++ticks % 4);
            return Task.FromResult(0);
        }
    }
}
