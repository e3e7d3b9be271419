/*
 * Custom-painted WinForms controls for the viewer's chrome: a peer label with a status dot, a
 * panel drawn as a rounded gradient bar, and flat buttons that draw small vector icons. Each one
 * turns on user painting with double buffering and redraws on resize. Changes to state (Connected,
 * Text, hover) call Invalidate, and OnPaint then rebuilds the whole surface from the current
 * state. Colors come from AppTheme and ConsoleDesign, and rounded outlines come from
 * IconArtwork.Rounded.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AldeVel {
    /// <summary>
    /// Draws its own Text to the right of a small dot whose color reflects Connected.
    /// </summary>
    internal sealed class ViewerPeerLabel : Control {
        private bool connected;
        internal bool Connected {
            get { return connected; }
            // Repaints only when the value actually changes, so setting the same state again costs
            // no redraw.
            set { if (connected != value) { connected = value; Invalidate(); } }
        }
        internal ViewerPeerLabel() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            AccessibleName = "Remote PC";
        }
        /// <summary>
        /// OnPaint draws Text itself, so a new Text has to invalidate the control before it becomes
        /// visible.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(ConsoleDesign.Bottom);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The dot is 8x8 at x=1 and centered vertically: with Height 30 it spans y 11 to 19.
            using (var status = new SolidBrush(Connected ? AppTheme.Success : AppTheme.Muted))
                e.Graphics.FillEllipse(status, 1, Height / 2 - 4, 8, 8);
            // Text starts at x=22 to clear the dot. Math.Max keeps the width at zero rather than
            // negative when the control is narrower than 22px. NoPrefix shows '&' literally.
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(22, 0, Math.Max(0, Width - 22), Height), AppTheme.Ink,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    internal sealed class ViewerFloatingBar : Panel {
        internal ViewerFloatingBar() {
            BackColor = AppTheme.Navy;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // Skips drawing at tiny sizes, where the inset rounded rectangle would collapse.
            if (Width < 4 || Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset puts the 1px edge stroke on whole pixels inside the client
            // area.
            using (var path = IconArtwork.Rounded(new RectangleF(.5F, .5F, Width - 1, Height - 1), 9F))
            using (var fill = new LinearGradientBrush(ClientRectangle, ConsoleDesign.Top, ConsoleDesign.Bottom, LinearGradientMode.Vertical))
            using (var edge = new Pen(Color.FromArgb(66, 124, 165))) {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(edge, path);
            }
        }
    }

    /// <summary>
    /// The icon is chosen by the constructor string. Any string not matched in OnPaint draws the
    /// corner-arrows icon of the final branch.
    /// </summary>
    internal sealed class ViewerGlyphButton : Button {
        private readonly string glyph; private bool hover;
        internal static ViewerGlyphButton Dots() { return new ViewerGlyphButton("more"); }
        /// <summary>
        /// Hides the base DeviceDpi and uses ScreenDpi.Of instead. OnPaint uses this value to scale
        /// the corner radius.
        /// </summary>
        internal new int DeviceDpi { get { return ScreenDpi.Of(this); } }
        internal ViewerGlyphButton(string icon) {
            glyph = icon;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Font = new Font("Segoe UI", 9F);
            ForeColor = AppTheme.Ink;
            BackColor = AppTheme.Navy;
            Cursor = Cursors.Hand;
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e) {
            // In high-contrast mode the standard button painting is used, so system colors apply.
            if (SystemInformation.HighContrast) { base.OnPaint(e); return; }
            // Clearing with the parent's background lets the rounded corners blend into it. Navy
            // is used when the button has no parent.
            var graph = e.Graphics; graph.Clear(Parent == null ? AppTheme.Navy : Parent.BackColor); if (Width < 4 || Height < 4) return;
            graph.SmoothingMode = SmoothingMode.AntiAlias;
            // A disabled button always uses Disabled. Otherwise "disconnect" uses Error, "pin"
            // follows ForeColor so callers can recolor it, and every other icon uses Ink.
            var emphasized = Enabled ? glyph == "disconnect" ? AppTheme.Error : glyph == "pin" ? ForeColor : AppTheme.Ink : AppTheme.Disabled;
            // The corner radius is 7px at 96 DPI and scales linearly: at 144 DPI it is 10.5px.
            using (var path = IconArtwork.Rounded(new RectangleF(.5F, .5F, Width - 1, Height - 1), 7 * DeviceDpi / 96F))
            using (var fill = new LinearGradientBrush(ClientRectangle, hover ? Color.FromArgb(25, 67, 105) : Color.FromArgb(17, 52, 88), Color.FromArgb(11, 33, 57), LinearGradientMode.Vertical))
            using (var edge = new Pen(glyph == "disconnect" ? Color.FromArgb(116, 72, 87) : Color.FromArgb(54, 92, 126))) {
                graph.FillPath(fill, path); graph.DrawPath(edge, path);
            }
            // Icons fit a 16x16 box at (x, y). Without Text the icon is centered (Width 32 gives
            // x=8). With Text it sits at x=10 so the label can start at 34.
            var x = string.IsNullOrEmpty(Text) ? Width / 2 - 8 : 10;
            // Centers the 16px box vertically: Height 32 gives y=8, so the icon spans 8 to 24.
            var y = Height / 2 - 8;
            using (var pen = new Pen(emphasized, 1.5F)) {
                // Each branch strokes coordinates relative to (x, y) with a 1.5px pen. Only "more"
                // fills, drawing three 3px dots spaced 6px apart.
                if (glyph == "more") using (var dots = new SolidBrush(emphasized))
                    for (int i = 0; i < 3; i++) graph.FillEllipse(dots, x + 1 + i * 6, y + 6, 3, 3);
                else if (glyph == "pin") {
                    graph.DrawLine(pen, x + 4, y + 1, x + 12, y + 1); graph.DrawLine(pen, x + 5, y + 1, x + 5, y + 7);
                    graph.DrawLine(pen, x + 11, y + 1, x + 11, y + 7);
                    graph.DrawLines(pen, new[] { new Point(x + 5, y + 7), new Point(x + 2, y + 10), new Point(x + 14, y + 10), new Point(x + 11, y + 7) });
                    graph.DrawLine(pen, x + 8, y + 10, x + 8, y + 16);
                } else if (glyph == "screen") {
                    graph.DrawRectangle(pen, x, y + 1, 16, 11); graph.DrawLine(pen, x + 8, y + 12, x + 8, y + 16); graph.DrawLine(pen, x + 4, y + 16, x + 12, y + 16);
                } else if (glyph == "clipboard") {
                    graph.DrawRectangle(pen, x + 3, y + 2, 11, 14); graph.DrawRectangle(pen, x + 6, y, 5, 4);
                } else if (glyph == "stop") {
                    graph.DrawRectangle(pen, x + 2, y + 2, 12, 12);
                } else if (glyph == "collapse") {
                    graph.DrawLines(pen, new[] { new Point(x, y + 6), new Point(x + 6, y + 6), new Point(x + 6, y) });
                    graph.DrawLines(pen, new[] { new Point(x + 10, y + 16), new Point(x + 10, y + 10), new Point(x + 16, y + 10) });
                } else if (glyph == "disconnect") {
                    graph.DrawLine(pen, x + 2, y + 2, x + 14, y + 14); graph.DrawLine(pen, x + 14, y + 2, x + 2, y + 14);
                } else {
                    graph.DrawLines(pen, new[] { new Point(x, y + 6), new Point(x, y), new Point(x + 6, y) });
                    graph.DrawLines(pen, new[] { new Point(x + 10, y + 16), new Point(x + 16, y + 16), new Point(x + 16, y + 10) });
                    graph.DrawLine(pen, x, y, x + 6, y + 6); graph.DrawLine(pen, x + 16, y + 16, x + 10, y + 10);
                }
            }
            // The label uses the same color as the icon and keeps a 4px right margin.
            if (!string.IsNullOrEmpty(Text)) TextRenderer.DrawText(graph, Text, Font, new Rectangle(34, 0, Math.Max(0, Width - 38), Height), emphasized,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // The focus rectangle is inset 4px and drawn only when keyboard cues are enabled.
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(graph, Rectangle.Inflate(ClientRectangle, -4, -4));
        }
    }
}
