using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>The window's top band holding the brand, title and header actions; ConsoleStyle lets the window gradient show.</summary>
    class AppHeader : Panel
    {
        private bool consoleStyle;

        public AppHeader()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = AppTheme.Navy;
            ForeColor = AppTheme.OnNavy;
        }

        internal bool ConsoleStyle { get { return consoleStyle; } set { consoleStyle = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!consoleStyle || Width < 2) return;
            using (LinearGradientBrush line = new LinearGradientBrush(new Rectangle(0, 0, Width, 1), ConsoleDesign.Line, Color.FromArgb(0, ConsoleDesign.Line), LinearGradientMode.Horizontal))
                e.Graphics.FillRectangle(line, 0, Height - 1, Width, 1);
        }
    }
}
