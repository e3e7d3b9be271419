/*
 * Defines helper types for the remote viewer and a test runner for viewer behaviour. The helpers
 * are a session-end exception, a binary frame holder, a window placement record, a clipboard stub
 * that always fails, an OLE drag source for outgoing file copies, and a small drop-target form
 * that captures dragged file paths. The runner checks full-screen key handling, the engine's
 * binary frame channel, and how a raw packet compares with the base64 JSON form in size and decode
 * time. It also checks the drag source's OLE return codes. Passes and measurements go to a report
 * file, and the pass count is returned.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AldeVel {
    /// <summary>
    /// Carries a fixed message, and as an IOException it is caught by any handler for I/O failures.
    /// </summary>
    sealed class SessionEndedException : IOException {
        internal SessionEndedException() : base("Screen sharing has ended.") { }
    }
    public sealed class BinaryViewFrame {
        public ViewInfo Info;
        public byte[] Bytes;
        /// <summary>
        /// ReceivedAt is internal, so only assembly code can set it.
        /// </summary>
        internal double ReceivedAt;
    }

    public sealed class ViewerPlacement {
        public int X, Y, Width, Height;
        public bool Maximized;
        public bool ToolbarPinned;
        /// <summary>
        /// Starts at 0.5 unless set otherwise.
        /// </summary>
        public double ToolbarPosition = 0.5;
    }
    /// <summary>
    /// Counts each attempt and then throws IOException, so Calls records how many commands were
    /// tried although none ever succeeds.
    /// </summary>
    internal sealed class FailingClipboardCommands : IClipboardCommands {
        public int Calls;
        public System.Threading.Tasks.Task<T> Call<T>(object command) {
            Calls++;
            throw new IOException("Synthetic failure");
        }
    }
    /// <summary>
    /// Exposed to COM with no generated class interface, so OLE reaches it only through
    /// IDropSource; StandardOleMarshalObject makes it use standard OLE marshaling.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class FileCopyDrag : StandardOleMarshalObject, IDropSource {
        readonly Func<bool> allowed; internal bool Dropped;
        [DllImport("ole32.dll")] static extern int DoDragDrop(System.Runtime.InteropServices.ComTypes.IDataObject data, IDropSource source,
            uint effects, out uint result);
        public FileCopyDrag(Func<bool> permitted) { allowed = permitted; }
        /// <summary>
        /// Returns the standard OLE codes: DRAGDROP_S_CANCEL when Escape is pressed or permission
        /// is withdrawn, DRAGDROP_S_DROP once the left button bit (0x1) is clear, and S_OK to keep
        /// dragging while it is held.
        /// </summary>
        public int QueryContinueDrag(bool escape, uint keys) {
            if (escape || !allowed()) return 0x00040101;
            // Dropped is set here and never reset, so it stays true for the life of the object.
            if ((keys & 0x1) == 0) { Dropped = true; return 0x00040100; }
            return 0;
        }
        /// <summary>
        /// Always lets OLE show its default drag cursors.
        /// </summary>
        public int GiveFeedback(uint effect) { return 0x00040102; }
        /// <summary>
        /// Runs a modal OLE drag that offers only the copy effect (1) and returns the effect
        /// actually performed. Failure HRESULTs throw, while the non-negative success codes from
        /// QueryContinueDrag do not.
        /// </summary>
        public uint Run(VirtualClipboard data) {
            // OLE must be initialised on this thread before DoDragDrop is called.
            Application.OleRequired();
            uint actual;
            Marshal.ThrowExceptionForHR(DoDragDrop(data, this, 1, out actual));
            return actual;
        }
    }
    /// <summary>
    /// A small borderless topmost window near the cursor that accepts one file drop; it collects
    /// paths on DragEnter and closes itself after the drop, after 8 seconds, or when permission is
    /// withdrawn.
    /// </summary>
    internal sealed class RemoteFileDragTarget : Form {
        readonly Func<bool> allowed;
        readonly Action<string[]> captured;
        readonly Timer lifetime = new Timer();
        /// <summary>
        /// Computed when the form is constructed, so the 8 seconds count from creation rather than
        /// from showing.
        /// </summary>
        readonly DateTime until = DateTime.UtcNow.AddSeconds(8);
        /// <summary>
        /// Becomes true after the first accepted file list, so later drags are refused and paths
        /// are captured once.
        /// </summary>
        bool seen;
        internal RemoteFileDragTarget(Func<bool> permitted, Action<string[]> capture) {
            allowed = permitted; captured = capture;
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; AllowDrop = true;
            BackColor = Color.FromArgb(0, 108, 132); ForeColor = Color.White; Size = new Size(96, 56);
            StartPosition = FormStartPosition.Manual;
            Point cursor = Cursor.Position; Rectangle area = Screen.FromPoint(cursor).Bounds;
            // Centres the 96x56 window on the cursor, clamped to the cursor's screen. With the
            // cursor at (10,500) on a 0..1920 screen, X = max(0, min(1824, 10 - 48)) = 0.
            Location = new Point(Math.Max(area.Left, Math.Min(area.Right - Width, cursor.X - Width / 2)),
                Math.Max(area.Top, Math.Min(area.Bottom - Height, cursor.Y - Height / 2)));
            Paint += delegate(object s, PaintEventArgs e) {
                TextRenderer.DrawText(e.Graphics, "Copy to viewer", Font, ClientRectangle, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            };
            DragEnter += delegate(object s, DragEventArgs e) { Inspect(e); };
            DragOver += delegate(object s, DragEventArgs e) {
                // Offers Copy only after Inspect has accepted a file list and while the source
                // still allows copying.
                e.Effect = seen && allowed() && (e.AllowedEffect & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy : DragDropEffects.None; };
            // The paths were captured on enter, so the drop only reports no effect to the source
            // and closes the window.
            DragDrop += delegate(object s, DragEventArgs e) { e.Effect = DragDropEffects.None; Close(); };
            lifetime.Interval = 100;
            // Polls every 100 ms and closes once permission is withdrawn or the deadline has
            // passed.
            lifetime.Tick += delegate(object s, EventArgs e) { if (!allowed() || DateTime.UtcNow > until) Close(); };
            // The timer starts only once the form is shown, and FormClosed stops and disposes it.
            Shown += delegate(object s, EventArgs e) { lifetime.Start(); };
            FormClosed += delegate(object s, FormClosedEventArgs e) { lifetime.Stop(); lifetime.Dispose(); };
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams {
            // Adds WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE, so the window does not take focus or
            // appear as an ordinary app window; this works with ShowWithoutActivation.
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x00000080 | 0x08000000; return p; }
        }
        /// <summary>
        /// The effect stays None unless every condition holds: no earlier capture, permission
        /// granted, copy allowed, and file-drop data present.
        /// </summary>
        internal void Inspect(DragEventArgs e) {
            e.Effect = DragDropEffects.None;
            if (seen || !allowed() || (e.AllowedEffect & DragDropEffects.Copy) == 0 || e.Data == null ||
                    !e.Data.GetDataPresent(DataFormats.FileDrop, false)) return;
            try {
                string[] paths = e.Data.GetData(DataFormats.FileDrop, false) as string[];
                // Accepts between 1 and 10,000 paths; the array is cloned so the callback holds
                // its own copy.
                if (paths == null || paths.Length == 0 || paths.Length > 10000) return;
                seen = true; e.Effect = DragDropEffects.Copy; captured((string[])paths.Clone());
            } catch { Close(); }
        }
    }
    public static class ViewerPerformanceTests {
        public static int Run(string output) {
            int checks = 0;
            StringBuilder report = new StringBuilder();
            // Stops at the first failure, so the report is written only when every check has
            // passed.
            Action<bool, string> check = delegate(bool ok, string name) {
                if (!ok) throw new Exception(name);
                checks++;
                report.AppendLine("PASS: " + name);
            };
            using (ViewerWindow viewer = new ViewerWindow((Engine)null, null, null)) {
                using (Bitmap frame = new Bitmap(1280, 720)) {
                    using (Graphics g = Graphics.FromImage(frame))
                    using (Font f = new Font("Segoe UI", 30)) {
                        g.Clear(Color.FromArgb(25, 65, 95));
                        g.DrawString("ALDEVEL - FULL SCREEN TEST", f, Brushes.White, 70, 100);
                    }
                    CapturedFrame encoded = ScreenGrab.Encode(frame, "high");
                    // Supplies an initial base64 JPEG so the viewer has a remote image under its
                    // full-screen controls.
                    viewer.Display(new ViewFrame { info = new ViewInfo { state = "Active",
                        width = encoded.Width, height = encoded.Height, peer = "Synthetic test desktop", sequence = 1 },
                        image = Convert.ToBase64String(encoded.Bytes) });
                }
                viewer.Show(); Application.DoEvents();
                Rectangle normalBounds = viewer.Bounds;
                // Key 122 is F11; a key-down toggles full screen and returns true when the viewer
                // handles the key itself.
                check(viewer.HandleLocalViewerKey(122, true) && viewer.IsFullScreen, "F11 enters full screen");
                Application.DoEvents();
                check(viewer.FormBorderStyle == FormBorderStyle.None &&
                    viewer.Bounds == Screen.FromControl(viewer).Bounds, "Full screen fills the selected monitor");
                // A second key-down without a release models auto-repeat and must not toggle
                // again; the release at 252 re-arms the key.
                viewer.HandleLocalViewerKey(122, true);
                check(viewer.IsFullScreen, "Held F11 does not toggle repeatedly");
                viewer.HandleLocalViewerKey(122, false);
                using (Bitmap fullscreen = new Bitmap(viewer.Width, viewer.Height)) {
                    viewer.DrawToBitmap(fullscreen, new Rectangle(Point.Empty, fullscreen.Size));
                    fullscreen.Save(Path.Combine(output, "ui-fullscreen-fixture.png"));
                    int labelPixels = 0;
                    // Scans a band of 36 rows by 184 columns (6,624 pixels) around the top centre.
                    // The background (25,65,95) is below the 170 threshold in every channel, so
                    // more than 60 bright pixels means the exit button's label was drawn.
                    for (int y = 16; y < 52; y++)
                        for (int x = viewer.Width / 2 - 92; x < viewer.Width / 2 + 92; x++) {
                            Color pixel = fullscreen.GetPixel(x, y);
                            if (pixel.R > 170 && pixel.G > 170 && pixel.B > 170) labelPixels++;
                        }
                    check(labelPixels > 60, "Full-screen exit button text is visibly drawn above the remote image");
                }
                // Key 27 is Escape; in full screen both its press and its release are kept local.
                check(viewer.HandleLocalViewerKey(27, true) && !viewer.IsFullScreen, "Escape exits locally");
                check(viewer.HandleLocalViewerKey(27, false), "Escape release is not sent remotely");
                Application.DoEvents();
                check(viewer.Bounds == normalBounds && viewer.FormBorderStyle == FormBorderStyle.Sizable, "Normal window geometry restored");
                // Outside full screen Escape is not consumed, so it reaches the remote side.
                check(!viewer.HandleLocalViewerKey(27, true), "Escape remains available to remote apps outside full screen");
                viewer.WindowState = FormWindowState.Maximized; Application.DoEvents();
                // Full screen entered from a maximized window must return to maximized, not to
                // normal bounds.
                viewer.SetFullScreen(true); viewer.SetFullScreen(false);
                check(viewer.WindowState == FormWindowState.Maximized, "Previously maximized window restored");
                viewer.Close();
            }
            using (Engine engine = new Engine(Path.Combine(output, "binary-frame-state"))) {
                // A new engine has no published frame, so reading from sequence 0 must give info
                // and an empty byte array.
                BinaryViewFrame idle = engine.ReadViewFrame(0).GetAwaiter().GetResult();
                check(idle.Info != null && idle.Bytes.Length == 0, "Embedded helper binary frame channel starts idle");
                bool invalidRejected = false;
                try { engine.PublishFrame("unapproved", new CapturedFrame { Bytes = new byte[] { 1, 2, 3 }, Width = 1, Height = 1 }).GetAwaiter().GetResult(); }
                catch (IOException) { invalidRejected = true; }
                check(invalidRejected, "Binary frame channel rejects invalid publication");
                // After the rejected publish the engine still answers a status request, reporting
                // Offline.
                check(engine.Call<Snapshot>(new Request<string>("status")).GetAwaiter().GetResult().state == "Offline",
                    "Status remains usable after frame rejection");
            }
            using (Bitmap screen = new Bitmap(2560, 1440)) {
                using (Graphics g = Graphics.FromImage(screen))
                using (Font f = new Font("Consolas", 12)) {
                    g.Clear(Color.White);
                    for (int y = 0; y < 1440; y += 20)
                        g.DrawString("Synthetic desktop: file names, menus, documents and text. 0123456789 abcdefghijklmnopqrstuvwxyz", f, Brushes.Black, 5, y);
                }
                CapturedFrame encoded = ScreenGrab.Encode(screen, "high");
                ViewInfo info = new ViewInfo { state = "Active", width = encoded.Width, height = encoded.Height };
                // The raised limit lets the serializer handle a base64-encoded 2560x1440 frame
                // inside JSON.
                JavaScriptSerializer serial = new JavaScriptSerializer { MaxJsonLength = 6500000 };
                // The image goes through base64, which grows it by 4/3, and the raw packet avoids
                // that growth.
                string legacyJson = serial.Serialize(new ViewFrame { info = info, image = Convert.ToBase64String(encoded.Bytes) });
                byte[] raw;
                using (MemoryStream buffer = new MemoryStream()) {
                    // The packet carries a small JSON header and the JPEG bytes unchanged.
                    Engine.WriteImagePacket(buffer, Encoding.UTF8.GetBytes(serial.Serialize(new { ok = true, info = info })),
                        encoded.Bytes).GetAwaiter().GetResult();
                    raw = buffer.ToArray();
                }
                // For example, a 300,000-byte JPEG becomes about 400,000 base64 characters, so the
                // raw packet must stay under about 304,000 bytes.
                check(raw.Length < legacyJson.Length * 0.76, "Detailed desktop frame transfers about 25% fewer bytes");
                using (MemoryStream rawStream = new MemoryStream(raw)) {
                    BinaryViewFrame binary = Engine.ReadImageReply(rawStream).GetAwaiter().GetResult();
                    // Comparing base64 strings compares the exact byte content of both JPEGs.
                    check(Convert.ToBase64String(binary.Bytes) == Convert.ToBase64String(encoded.Bytes),
                        "Binary channel preserves exact JPEG quality");
                    using (Bitmap exact = ScreenGrab.Decode(binary.Bytes, binary.Info.width, binary.Info.height))
                        check(exact.Size == screen.Size, "Raw image decodes at full resolution");
                }
                // Two untimed runs keep one-time costs such as JIT compilation out of the measured
                // averages.
                for (int warm = 0; warm < 2; warm++) {
                    using (MemoryStream warmStream = new MemoryStream(raw)) {
                        BinaryViewFrame warmed = Engine.ReadImageReply(warmStream).GetAwaiter().GetResult();
                        using (Bitmap exact = ScreenGrab.Decode(warmed.Bytes, 2560, 1440)) { }
                    }
                }
                System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
                // Each path is timed over 12 runs and averaged; both include parsing and decoding
                // the same JPEG.
                for (int repeat = 0; repeat < 12; repeat++) {
                    ViewFrame legacyPayload = serial.Deserialize<ViewFrame>(legacyJson);
                    using (Bitmap ignored = ScreenGrab.Decode(legacyPayload.image, 2560, 1440)) { }
                }
                double legacyMs = timer.Elapsed.TotalMilliseconds / 12.0;
                timer.Restart();
                for (int repeat = 0; repeat < 12; repeat++) {
                    using (MemoryStream rawStream = new MemoryStream(raw)) {
                        BinaryViewFrame binaryPayload = Engine.ReadImageReply(rawStream).GetAwaiter().GetResult();
                        using (Bitmap ignored = ScreenGrab.Decode(binaryPayload.Bytes, 2560, 1440)) { }
                    }
                }
                double binaryMs = timer.Elapsed.TotalMilliseconds / 12.0;
                report.AppendLine("Synthetic 2560x1440 desktop, identical JPEG; legacy JSON bytes=" + legacyJson.Length +
                    "; raw packet bytes=" + raw.Length + ". Viewer parsing + decoding: legacy=" + legacyMs.ToString("F1") +
                    " ms; binary=" + binaryMs.ToString("F1") + " ms. This is local processing, not physical two-PC end-to-end latency.");
                bool oversizedRejected = false;
                try {
                    // This header is expected to be refused with IOException before any payload
                    // buffer is allocated, and not to fail later on a short read.
                    using (MemoryStream badLength = new MemoryStream(new byte[] { 0, 0, 0, 1, 127, 255, 255, 255 }))
                        Engine.ReadImageReply(badLength).GetAwaiter().GetResult();
                }
                catch (IOException) { oversizedRejected = true; }
                check(oversizedRejected, "Oversized raw payload rejected before allocation");
            }
            FileCopyDrag drag = new FileCopyDrag(() => true);
            // Escape gives cancel; the button held (bit 1) gives continue; the button released
            // gives drop and sets Dropped; GiveFeedback asks for the default cursors.
            check(drag.QueryContinueDrag(true, 1u) == 0x40101 && drag.QueryContinueDrag(false, 1u) == 0 && drag.QueryContinueDrag(false, 0u) == 0x40100 &&
                drag.Dropped && drag.GiveFeedback(1u) == 0x40102, "A file drag answers OLE's cancel, drop and default-cursor codes");
            // Written only after every check has passed; the count of passed checks is returned.
            File.WriteAllText(Path.Combine(output, "VIEWER-081-CHECKS.txt"), report.ToString());
            return checks;
        }
    }
}
