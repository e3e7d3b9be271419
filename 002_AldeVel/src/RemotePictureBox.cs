using System;
using System.Drawing;
using System.Windows.Forms;

namespace AldeVel
{
    // The viewer surface: shows the remote image fitted to the window or at actual size (panned with
    // scrollbars), maps local points to 0..65535 remote coordinates and hands keys to the viewer while
    // it forwards input.
    public sealed class RemotePictureBox : PictureBox
    {
        const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
        readonly HScrollBar horizontal = new HScrollBar { Dock = DockStyle.Bottom, Visible = false };
        readonly VScrollBar vertical = new VScrollBar { Dock = DockStyle.Right, Visible = false };
        bool actualSize;

        public bool ForwardKeys { get; set; }
        public bool ReleasingMouseButton { get; private set; }
        public Action<int, bool> RemoteKey;
        public Func<int, bool, bool> LocalKey;
        public Func<bool> LocalShellKeys;
        public Action PanStarted;

        public RemotePictureBox()
        {
            SizeMode = PictureBoxSizeMode.Zoom;
            Controls.Add(horizontal); Controls.Add(vertical);
            ScrollEventHandler pan = delegate(object s, ScrollEventArgs e) { if (e.Type == ScrollEventType.ThumbTrack || e.Type == ScrollEventType.SmallIncrement || e.Type == ScrollEventType.SmallDecrement || e.Type == ScrollEventType.LargeIncrement || e.Type == ScrollEventType.LargeDecrement) { if (PanStarted != null) PanStarted(); } Invalidate(); };
            horizontal.Scroll += pan; vertical.Scroll += pan;
            Resize += delegate { UpdateScrollBars(); };
        }

        public RemotePictureBox(ContextMenuStrip overlay, ContextMenuStrip menu) : this() { ContextMenuStrip = menu; }

        public bool ActualSize
        {
            get { return actualSize; }
            set { actualSize = value; SizeMode = value ? PictureBoxSizeMode.Normal : PictureBoxSizeMode.Zoom; UpdateScrollBars(); Invalidate(); }
        }

        // Where the image is drawn inside the control: fitted (letterboxed) or at 1:1, centred or scrolled.
        Rectangle ImageArea()
        {
            if (Image == null) return Rectangle.Empty;
            if (!actualSize) return InputRules.ImageRect(ClientSize, Image.Size);
            Size view = Viewport();
            int x = Image.Width <= view.Width ? (view.Width - Image.Width) / 2 : -horizontal.Value;
            int y = Image.Height <= view.Height ? (view.Height - Image.Height) / 2 : -vertical.Value;
            return new Rectangle(x, y, Image.Width, Image.Height);
        }

        Size Viewport()
        {
            return new Size(ClientSize.Width - (vertical.Visible ? vertical.Width : 0), ClientSize.Height - (horizontal.Visible ? horizontal.Height : 0));
        }

        void UpdateScrollBars()
        {
            bool wide = actualSize && Image != null && Image.Width > ClientSize.Width, tall = actualSize && Image != null && Image.Height > ClientSize.Height;
            wide |= tall && Image.Width > ClientSize.Width - vertical.Width; tall |= wide && Image.Height > ClientSize.Height - horizontal.Height;
            horizontal.Visible = wide; vertical.Visible = tall;
            Size view = Viewport();
            if (wide) { horizontal.Maximum = Image.Width; horizontal.LargeChange = Math.Max(1, view.Width); horizontal.Value = Math.Min(horizontal.Value, Math.Max(0, Image.Width - view.Width)); }
            if (tall) { vertical.Maximum = Image.Height; vertical.LargeChange = Math.Max(1, view.Height); vertical.Value = Math.Min(vertical.Value, Math.Max(0, Image.Height - view.Height)); }
        }

        public bool MapPoint(Point point, bool clamp, out Point mapped)
        {
            mapped = Point.Empty;
            Rectangle area = ImageArea();
            if (area.IsEmpty) return false;
            Rectangle visible = Rectangle.Intersect(area, new Rectangle(Point.Empty, Viewport()));
            if (!clamp && !visible.Contains(point)) return false;
            if (visible.IsEmpty) return false;
            int x = Math.Max(visible.Left, Math.Min(visible.Right - 1, point.X)) - area.Left, y = Math.Max(visible.Top, Math.Min(visible.Bottom - 1, point.Y)) - area.Top;
            mapped = new Point(area.Width == 1 ? 0 : (int)Math.Round(x * 65535.0 / (area.Width - 1)), area.Height == 1 ? 0 : (int)Math.Round(y * 65535.0 / (area.Height - 1)));
            return true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!actualSize || Image == null) { base.OnPaint(e); return; }
            e.Graphics.Clear(BackColor);
            e.Graphics.DrawImageUnscaled(Image, ImageArea().Location);
        }

        public override bool PreProcessMessage(ref Message msg) { return HandleKey(ref msg) || base.PreProcessMessage(ref msg); }

        // Key messages go to the viewer's handlers while the picture forwards input; true when they were taken.
        bool HandleKey(ref Message msg)
        {
            int message = msg.Msg;
            if (message != WM_KEYDOWN && message != WM_KEYUP && message != WM_SYSKEYDOWN && message != WM_SYSKEYUP) return false;
            int key = (int)msg.WParam & 0xffff;
            bool down = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
            if (LocalKey != null && LocalKey(key, down)) return true;
            if (ForwardKeys && LocalShellKeys != null && LocalShellKeys()) return false;
            if (!ForwardKeys || RemoteKey == null) return false;
            RemoteKey(key, down);
            return true;
        }

        protected override bool IsInputKey(Keys keyData) { return ForwardKeys || base.IsInputKey(keyData); }

        protected override void WndProc(ref Message m)
        {
            // Windows releases mouse capture while a button-up is handled; the viewer must not read that as focus loss.
            // Mono's message loop pre-processes key-down messages only; key-ups reach the window procedure.
            if (m.Msg == WM_KEYUP || m.Msg == WM_SYSKEYUP) { if (HandleKey(ref m)) return; }
            bool release = m.Msg == NativeMethods.WM_LBUTTONUP || m.Msg == NativeMethods.WM_RBUTTONUP || m.Msg == NativeMethods.WM_MBUTTONUP;
            if (release) ReleasingMouseButton = true;
            try { base.WndProc(ref m); }
            finally { if (release) ReleasingMouseButton = false; }
        }
    }
}
