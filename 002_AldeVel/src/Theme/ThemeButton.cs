using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>A flat themed button; with ConsoleAppearance it paints the rounded console style (primary, quiet, icon).</summary>
    class ThemeButton : Button
    {
        private bool console, primary, quiet, hover, pressed;
        private Image icon;
        internal bool Danger;

        public ThemeButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AppTheme.Button(this);
            Font = AppTheme.Body;
        }

        internal bool ConsoleAppearance { get { return console; } set { console = value; Invalidate(); } }
        internal bool ConsolePrimary { get { return primary; } set { primary = value; Invalidate(); } }
        internal bool ConsoleQuiet { get { return quiet; } set { quiet = value; Invalidate(); } }
        internal Image ConsoleIcon { get { return icon; } set { icon = value; Invalidate(); } }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (SystemInformation.HighContrast) { base.OnPaint(e); return; }
            Graphics g = e.Graphics;
            Color back = Parent == null ? AppTheme.Canvas : Parent.BackColor;
            g.Clear(back.A == 255 ? back : ConsoleDesign.Bottom);
            if (Width < 4 || Height < 4) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color top, bottom, edge;
            if (console)
            {
                top = primary ? Color.FromArgb(0, 170, 152) : quiet ? Color.FromArgb(13, 42, 71) : Color.FromArgb(20, 58, 95);
                bottom = primary ? Color.FromArgb(0, 128, 116) : quiet ? Color.FromArgb(9, 31, 53) : Color.FromArgb(12, 38, 64);
                edge = primary ? Color.FromArgb(40, 214, 194) : ConsoleDesign.Line;
            }
            else
            {
                top = bottom = BackColor;
                edge = FlatAppearance.BorderColor.IsEmpty ? AppTheme.Border : FlatAppearance.BorderColor;
            }
            if (hover && Enabled) { top = ControlPaint.Light(top, .15f); bottom = ControlPaint.Light(bottom, .1f); }
            if (pressed && Enabled) { top = bottom; }
            if (!Enabled) { top = bottom = Color.FromArgb(12, 34, 56); edge = AppTheme.Border; }
            Rectangle area = new Rectangle(0, 0, Width, Height);
            using (GraphicsPath path = IconArtwork.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), console ? 7 * ScreenDpi.Of(this) / 96f : 4f))
            using (LinearGradientBrush fill = new LinearGradientBrush(area, top, bottom, LinearGradientMode.Vertical))
            using (Pen pen = new Pen(edge))
            {
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            }
            Color text = !Enabled ? AppTheme.Disabled : Danger ? Color.White : console && primary ? Color.White : ForeColor;
            Rectangle bounds = new Rectangle(6, 0, Math.Max(0, Width - 12), Height);
            if (console && icon != null)
            {
                int size = Math.Min(Height - 12, 22 * ScreenDpi.Of(this) / 96);
                Size measured = TextRenderer.MeasureText(Text, Font);
                int total = size + 8 + measured.Width;
                int x = Math.Max(6, (Width - total) / 2);
                if (size > 0) g.DrawImage(icon, new Rectangle(x, (Height - size) / 2, size, size));
                bounds = new Rectangle(x + size + 8, 0, Math.Max(0, Width - x - size - 12), Height);
                TextRenderer.DrawText(g, Text, Font, bounds, text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            else
                TextRenderer.DrawText(g, Text, Font, bounds, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -4, -4));
        }
    }
}
