using System;
using System.Drawing;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>A flicker-free, owner-drawn details list in the night palette; tells its owner before it scrolls.</summary>
    class SmoothListView : ListView
    {
        private bool premium, mainList;
        internal event Action BeforeScroll;

        public SmoothListView()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            DoubleBuffered = true;
            BackColor = AppTheme.Surface;
            ForeColor = AppTheme.Ink;
        }

        internal new int DeviceDpi { get { return ScreenDpi.Of(this); } }

        /// <summary>Console look: deeper rows, a highlighted selection bar and quiet headers.</summary>
        internal bool PremiumConsole { get { return premium; } set { premium = value; Invalidate(); } }

        internal void StyleDesktopList(bool mainList)
        {
            this.mainList = mainList;
            View = View.Details;
            FullRowSelect = true;
            OwnerDraw = true;
            Invalidate();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x114 || m.Msg == 0x115 || m.Msg == 0x20A || m.Msg == 0x20E)
            {
                Action scrolling = BeforeScroll;
                if (scrolling != null) scrolling();
            }
            base.WndProc(ref m);
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            using (SolidBrush back = new SolidBrush(premium ? ConsoleDesign.Bottom : AppTheme.Navy))
                e.Graphics.FillRectangle(back, e.Bounds);
            using (Pen line = new Pen(premium ? ConsoleDesign.Line : AppTheme.Border))
                e.Graphics.DrawLine(line, e.Bounds.Left, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);
            Rectangle text = new Rectangle(e.Bounds.X + (e.ColumnIndex == 0 && mainList ? 10 : 8), e.Bounds.Y, Math.Max(0, e.Bounds.Width - 12), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, e.Header.Text, AppTheme.Strong, text, AppTheme.Muted,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            base.OnDrawColumnHeader(e);
        }

        protected override void OnDrawItem(DrawListViewItemEventArgs e)
        {
            if (View != View.Details) e.DrawDefault = true;
            base.OnDrawItem(e);
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            Graphics g = e.Graphics;
            bool selected = e.Item.Selected;
            Color back = selected ? (premium ? Color.FromArgb(18, 60, 98) : AppTheme.Soft) : BackColor;
            using (SolidBrush fill = new SolidBrush(back)) g.FillRectangle(fill, e.Bounds);
            if (premium)
                using (Pen line = new Pen(Color.FromArgb(20, 48, 76)))
                    g.DrawLine(line, e.Bounds.Left, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);
            if (selected && e.ColumnIndex == 0)
                using (SolidBrush accent = new SolidBrush(AppTheme.Accent)) g.FillRectangle(accent, e.Bounds.Left, e.Bounds.Top + 4, 3, Math.Max(0, e.Bounds.Height - 8));
            int left = e.Bounds.Left + 8;
            if (e.ColumnIndex == 0)
            {
                ImageList images = SmallImageList;
                if (images != null && e.Item.ImageIndex >= 0 && e.Item.ImageIndex < images.Images.Count && images.ImageSize.Width > 1)
                {
                    Size size = images.ImageSize;
                    g.DrawImage(images.Images[e.Item.ImageIndex], new Rectangle(left, e.Bounds.Top + (e.Bounds.Height - size.Height) / 2, size.Width, size.Height));
                    left += size.Width + 6;
                }
            }
            Color text = e.ColumnIndex == 0 || selected ? AppTheme.Ink : e.SubItem != null && e.SubItem.Text == "Online" ? AppTheme.Success : AppTheme.Muted;
            if (e.SubItem != null && e.SubItem.ForeColor != e.Item.ForeColor && e.SubItem.ForeColor != ForeColor) text = e.SubItem.ForeColor;
            Rectangle area = new Rectangle(left, e.Bounds.Top, Math.Max(0, e.Bounds.Right - left - 6), e.Bounds.Height);
            TextRenderer.DrawText(g, e.SubItem == null ? "" : e.SubItem.Text, e.ColumnIndex == 0 ? AppTheme.Strong : Font, area, text,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            base.OnDrawSubItem(e);
        }
    }
}
