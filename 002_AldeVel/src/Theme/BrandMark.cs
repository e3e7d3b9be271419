using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>The AldeVel mark: the interlocking logo, with the "AldeVel" word unless MonogramOnly; Light for dark backgrounds.</summary>
    class BrandMark : Control
    {
        private bool monogramOnly, light;

        public BrandMark()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            ForeColor = AppTheme.Ink;
            TabStop = false;
            AccessibleName = "AldeVel";
        }

        internal bool MonogramOnly { get { return monogramOnly; } set { monogramOnly = value; Invalidate(); } }
        internal bool Light { get { return light; } set { light = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width < 4 || Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Color second = light ? ForeColor : AppTheme.Navy;
            float width = monogramOnly ? Width : Math.Min(Width, Height * 1.5f), height = width / 1.5f;
            if (height > Height) { height = Height; width = height * 1.5f; }
            IconArtwork.DrawLogo(e.Graphics, new RectangleF(0, (Height - height) / 2, width, height), AppTheme.Accent, second);
            if (monogramOnly) return;
            using (Font bold = new Font(Font, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, "AldeVel", bold, new Rectangle((int)width + 6, 0, Math.Max(0, Width - (int)width - 6), Height), second,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
    }
}
