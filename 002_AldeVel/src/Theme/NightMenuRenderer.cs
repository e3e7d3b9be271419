using System.Drawing;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>Renders menus (options, tray, context, viewer) in the night palette.</summary>
    class NightMenuRenderer : ToolStripProfessionalRenderer
    {
        public NightMenuRenderer() : base(new NightColors()) { RoundedEdges = false; }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? AppTheme.Ink : AppTheme.Disabled;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = e.Item == null || e.Item.Enabled ? AppTheme.Ink : AppTheme.Disabled;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Rectangle box = new Rectangle(e.ImageRectangle.X - 2, e.ImageRectangle.Y - 2, e.ImageRectangle.Width + 4, e.ImageRectangle.Height + 4);
            using (SolidBrush back = new SolidBrush(AppTheme.Soft)) e.Graphics.FillRectangle(back, box);
            using (Pen tick = new Pen(AppTheme.Accent, 2f))
                e.Graphics.DrawLines(tick, new[] { new Point(box.X + 4, box.Y + box.Height / 2), new Point(box.X + box.Width / 2 - 1, box.Bottom - 5), new Point(box.Right - 4, box.Y + 4) });
        }

        sealed class NightColors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return AppTheme.Navy; } }
            public override Color ImageMarginGradientBegin { get { return AppTheme.Navy; } }
            public override Color ImageMarginGradientMiddle { get { return AppTheme.Navy; } }
            public override Color ImageMarginGradientEnd { get { return AppTheme.Navy; } }
            public override Color MenuBorder { get { return ConsoleDesign.Line; } }
            public override Color MenuItemBorder { get { return ConsoleDesign.Line; } }
            public override Color MenuItemSelected { get { return AppTheme.Soft; } }
            public override Color MenuItemSelectedGradientBegin { get { return AppTheme.Soft; } }
            public override Color MenuItemSelectedGradientEnd { get { return AppTheme.Soft; } }
            public override Color MenuItemPressedGradientBegin { get { return AppTheme.Soft; } }
            public override Color MenuItemPressedGradientEnd { get { return AppTheme.Soft; } }
            public override Color SeparatorDark { get { return AppTheme.Border; } }
            public override Color SeparatorLight { get { return AppTheme.Navy; } }
            public override Color CheckBackground { get { return AppTheme.Soft; } }
            public override Color CheckSelectedBackground { get { return AppTheme.Soft; } }
            public override Color CheckPressedBackground { get { return AppTheme.Soft; } }
            public override Color ButtonSelectedHighlight { get { return AppTheme.Soft; } }
            public override Color ButtonSelectedBorder { get { return ConsoleDesign.Line; } }
        }
    }
}
