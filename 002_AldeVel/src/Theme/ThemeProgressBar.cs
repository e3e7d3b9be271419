using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>A flat progress bar: a navy track filled with the accent colour.</summary>
    class ThemeProgressBar : ProgressBar
    {
        public ThemeProgressBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = AppTheme.Navy;
            ForeColor = AppTheme.Accent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent == null || Parent.BackColor.A < 255 ? AppTheme.Canvas : Parent.BackColor);
            if (Width < 4 || Height < 4) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float radius = Height / 2f;
            using (GraphicsPath track = IconArtwork.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), radius))
            using (SolidBrush back = new SolidBrush(BackColor))
            using (Pen edge = new Pen(AppTheme.Border))
            {
                g.FillPath(back, track);
                g.DrawPath(edge, track);
            }
            int range = Maximum - Minimum;
            float width = range <= 0 ? 0 : (Width - 3f) * (Value - Minimum) / range;
            if (width < 2) return;
            using (GraphicsPath bar = IconArtwork.Rounded(new RectangleF(1.5f, 1.5f, width, Height - 3.5f), Math.Min(radius, width / 2f)))
            using (SolidBrush fill = new SolidBrush(ForeColor))
                g.FillPath(fill, bar);
        }
    }
}
