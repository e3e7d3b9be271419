using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>A rounded card with its title (Text) painted above the content; ConsoleStyle gives the night gradient.</summary>
    class AppCard : Panel
    {
        private bool consoleStyle;

        public AppCard(string title)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
            Text = title;
            Dock = DockStyle.Fill;
            BackColor = AppTheme.Surface;
            ForeColor = AppTheme.Ink;
            Padding = new Padding(18, 44, 18, 14);
        }

        internal bool ConsoleStyle
        {
            get { return consoleStyle; }
            set { consoleStyle = value; if (value) BackColor = Color.Transparent; Invalidate(); }
        }

        public override string Text { get { return base.Text; } set { base.Text = value; Invalidate(); } }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            if (Width < 4 || Height < 4) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = IconArtwork.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 12 * Math.Max(96, ScreenDpi.Of(this)) / 96f))
            {
                if (consoleStyle)
                    using (LinearGradientBrush fill = new LinearGradientBrush(new Rectangle(0, 0, Width, Height), ConsoleDesign.Top, ConsoleDesign.Bottom, LinearGradientMode.Vertical))
                        g.FillPath(fill, path);
                else
                    using (SolidBrush fill = new SolidBrush(BackColor.A == 255 ? BackColor : AppTheme.Surface)) g.FillPath(fill, path);
                using (Pen edge = new Pen(consoleStyle ? ConsoleDesign.Line : AppTheme.Border)) g.DrawPath(edge, path);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (string.IsNullOrEmpty(Text)) return;
            using (Font title = new Font("Segoe UI", consoleStyle ? 13f : 12f, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, Text, title, new Rectangle(Padding.Left, 12, Math.Max(0, Width - Padding.Horizontal), 30), AppTheme.Ink,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
