using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace AldeVel
{
    /// <summary>Vector artwork drawn in code: rounded shapes, the PC row icon, the logo and the unread tray badge.</summary>
    static class IconArtwork
    {
        internal static GraphicsPath Rounded(RectangleF r, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            float d = Math.Max(0f, Math.Min(radius * 2f, Math.Min(r.Width, r.Height)));
            if (d < 1f) { path.AddRectangle(r); return path; }
            path.AddArc(r.Left, r.Top, d, d, 180, 90);
            path.AddArc(r.Right - d, r.Top, d, d, 270, 90);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            path.AddArc(r.Left, r.Bottom - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>The saved-PC row icon: a monitor on its stand.</summary>
        internal static void Draw(Graphics g, Rectangle r)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF screen = new RectangleF(r.X + .5f, r.Y + .5f, r.Width - 1f, r.Height * .68f);
            using (GraphicsPath path = Rounded(screen, r.Width / 8f))
            using (LinearGradientBrush fill = new LinearGradientBrush(r, Color.FromArgb(24, 86, 136), Color.FromArgb(10, 44, 76), LinearGradientMode.Vertical))
            using (Pen edge = new Pen(AppTheme.Accent, Math.Max(1f, r.Width / 14f)))
            {
                g.FillPath(fill, path);
                g.DrawPath(edge, path);
            }
            using (Pen stand = new Pen(AppTheme.Muted, Math.Max(1f, r.Width / 12f)))
            {
                float middle = r.X + r.Width / 2f, foot = r.Bottom - 1f;
                g.DrawLine(stand, middle, screen.Bottom, middle, foot);
                g.DrawLine(stand, middle - r.Width / 4f, foot, middle + r.Width / 4f, foot);
            }
        }

        /// <summary>The AldeVel logo: two interlocking rounded links.</summary>
        internal static void DrawLogo(Graphics g, RectangleF r, Color first, Color second)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float width = r.Width * .62f, stroke = Math.Max(1.5f, r.Height / 7f);
            RectangleF left = new RectangleF(r.X + stroke / 2, r.Y + stroke / 2, width - stroke, r.Height - stroke);
            RectangleF right = new RectangleF(r.Right - width + stroke / 2, r.Y + stroke / 2, width - stroke, r.Height - stroke);
            using (GraphicsPath leftLink = Rounded(left, left.Height / 2))
            using (GraphicsPath rightLink = Rounded(right, right.Height / 2))
            using (Pen firstPen = new Pen(first, stroke))
            using (Pen secondPen = new Pen(second, stroke))
            {
                g.DrawPath(firstPen, leftLink);
                g.DrawPath(secondPen, rightLink);
                Region over = new Region(new RectangleF(left.Right - stroke, r.Y, stroke * 2, r.Height / 2));
                Region keep = g.Clip;
                g.SetClip(over, CombineMode.Intersect);
                g.DrawPath(firstPen, leftLink);
                g.Clip = keep;
                keep.Dispose();
                over.Dispose();
            }
        }

        /// <summary>The tray icon with a red unread badge.</summary>
        internal static void DrawUnread(Graphics g, Rectangle r)
        {
            DrawLogo(g, new RectangleF(r.X + 1, r.Y + r.Height * .18f, r.Width * .86f, r.Height * .58f), AppTheme.Accent, AppTheme.Ink);
            float d = r.Width * .42f;
            RectangleF dot = new RectangleF(r.Right - d - 1, r.Y + 1, d, d);
            using (SolidBrush badge = new SolidBrush(AppTheme.Error)) g.FillEllipse(badge, dot);
            using (Pen ring = new Pen(Color.White, Math.Max(1f, r.Width / 24f))) g.DrawEllipse(ring, dot);
        }
    }
}
