/*
 * Starts the program by choosing a mode from the command-line arguments: update finishing and
 * applying, self-tests, quick support, host agent or a clipboard helper process. With no mode
 * matched, it opens the main window under a named mutex so only one window runs per user key; a
 * second launch asks the running one to reopen instead. The self-test drives an embedded helper
 * through Engine.Call requests, renders the form to images, then adds up the check counts of many
 * test classes into RESULT.txt. The file also holds a rounded, focus-aware input panel and helpers
 * that cache embedded console artwork, style theme buttons and set cue banners.
 */
using System;
using System.IO;
using System.Drawing;
using System.ServiceProcess;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AldeVel
{
    static class Program
    {
        /// <summary>
        /// True only when the single argument is exactly "--updated"; every other argument set
        /// leaves it false.
        /// </summary>
        internal static bool ReopenAfterUpdate;

        [STAThread]
        internal static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                ReopenAfterUpdate = args.Length == 1 && args[0] == "--updated";
                if (args.Length == 2 && args[0] == "--finish-installed-update") return InstalledUpdateRestart.Run(args[1]);
                // In both test modes, unhandled UI-thread exceptions propagate instead of opening
                // the standard WinForms error dialog, so a failure reaches the catch below rather
                // than waiting on a user.
                if (args.Length == 2 && (args[0] == "--self-test" || args[0] == "--update-self-test"))
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
                if (args.Length == 2 && args[0] == "--self-test") return SelfTest(args[1]);
                if (args.Length == 2 && args[0] == "--update-self-test") return UpdateTests.RunAndReport(args[1]);
                if (args.Length == 2 && args[0] == "--update-feed-test") return UpdateTests.CheckLiveFeed(args[1]);
                if (args.Length == 1 && args[0] == "--quick-support") return QuickSupport.Run();
                if (args.Length == 3 && args[0] == "--host-agent") return HostRuntime.Agent(args);
                // A clipboard helper process is chosen by the prefix of its first argument, not by
                // a fixed flag, and it needs exactly two arguments.
                if (args.Length == 2 && args[0].StartsWith("AldeVelClipboard-", StringComparison.Ordinal)) return ClipboardProcess.Run(args);
                if (args.Length == 2 && args[0] == "--apply-update")
                {
                    // Installed copies refuse to apply updates themselves; the IOException falls
                    // into the catch and is shown as a start-up error.
                    if (Engine.IsInstalled) throw new IOException("Use the AldeVel installer to update this installation.");
                    return UpdateInstaller.Run(args[1]);
                }
                bool first;
                // The name combines a fixed local prefix with RemoteForm.UserKey, so the
                // single-instance rule applies per key. first is true only for the process that
                // created the mutex, and the mutex is held until Application.Run returns.
                using (Mutex mutex = new Mutex(true, "Local\\AldeVelPrototype-" + RemoteForm.UserKey, out first))
                {
                    if (!first)
                    {
                        // A duplicate launch with "--startup" exits quietly, without repairing the
                        // startup entry or showing any message.
                        if (args.Length == 1 && args[0] == "--startup") return 0;
                        // A repair failure is only logged, so the attempt to reopen the running
                        // window still happens.
                        try { new DesktopOptionsStore(Application.ExecutablePath).RepairStartupLocation(); }
                        catch (Exception ex) { SessionLog.Write("startup location", ex.Message); }
                        if (!RemoteForm.ReopenExisting()) MessageBox.Show("AldeVel is already opening. You can also open it from its notification-area icon.", "AldeVel");
                        return 0;
                    }
                    RemoteForm form = new RemoteForm(true);
                    // Cleanup waits eight seconds after the window first appears and then runs on
                    // the thread pool. It is skipped for installed copies or when the form was
                    // closed during the delay.
                    form.Shown += async delegate
                    {
                        await Task.Delay(8000);
                        if (Engine.IsInstalled || form.IsDisposed) return;
                        string current = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        await Task.Run(delegate { UpdateCleanup.Run(current, UpdateInstaller.Root); });
                    };
                    Application.Run(form);
                }
                return 0;
            }
            catch (Exception ex)
            {
                // In self-test mode the failure, with its stack trace, is written to FAILED.txt in
                // the output folder. The folder is created first in case the failure came before
                // SelfTest made it.
                if (args.Length == 2 && args[0] == "--self-test")
                {
                    Directory.CreateDirectory(args[1]);
                    File.WriteAllText(Path.Combine(args[1], "FAILED.txt"), ex.ToString());
                }
                else
                    MessageBox.Show(ex.Message, "AldeVel could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Exit code 1 marks any failure, in every mode that reaches this catch.
                return 1;
            }
        }

        static int SelfTest(string output)
        {
            // Session logging is turned off for the whole test run.
            SessionLog.Enabled = false;
            Directory.CreateDirectory(output);
            // Marker files from an earlier run are removed, so finding either one later reflects
            // only this run. The final message checks for the mouse-limitation file.
            foreach (string name in new string[] { "FAILED.txt", "NATIVE-MOUSE-LIMITATION.txt" })
            {
                string path = Path.Combine(output, name);
                if (File.Exists(path)) File.Delete(path);
            }
            int checks = 0;
            // A failed check throws with the check's name as the message, so the first failure
            // stops the run and that name ends up in FAILED.txt through Main's catch. Passing
            // checks are counted.
            Action<bool, string> check = delegate(bool ok, string name)
            {
                if (!ok) throw new Exception(name);
                checks++;
            };
            using (Engine engine = new Engine(Path.Combine(output, "synthetic-state")))
            {
                Snapshot offline = engine.Call<Snapshot>(new { command = "status" }).GetAwaiter().GetResult();
                check(offline.state == "Offline" && offline.version == "0.10.13", "Real embedded helper starts offline");
                check(!offline.receiving, "Receiving is disabled by default");
                // The helper must echo each of the lengths 1, 4, 8 and 0, and must reject 2 with
                // an IOException.
                foreach (int choice in new int[] { 1, 4, 8, 0 })
                    check(engine.Call<int>(new { command = "session-limit", value = choice }).GetAwaiter().GetResult() == choice, "Embedded helper accepts session length: " + choice);
                bool rejectedLimit = false;
                try { engine.Call<int>(new { command = "session-limit", value = 2 }).GetAwaiter().GetResult(); }
                catch (IOException) { rejectedLimit = true; }
                check(rejectedLimit, "Embedded helper rejects invalid session length");
                bool rejectedEnable = false;
                try { engine.Call<object>(new { command = "enable" }).GetAwaiter().GetResult(); }
                catch (IOException) { rejectedEnable = true; }
                check(rejectedEnable, "Cannot enable receiving before connection");
                // Twenty-four status requests and twenty-four view-frame requests are started
                // interleaved without awaiting. A reply routed to the wrong request would show up
                // as a wrong state or version, or as a frame with no info.
                List<Task<Snapshot>> pending = new List<Task<Snapshot>>();
                List<Task<ViewFrame>> frames = new List<Task<ViewFrame>>();
                for (int i = 0; i < 24; i++)
                {
                    pending.Add(engine.Call<Snapshot>(new { command = "status" }));
                    frames.Add(engine.Call<ViewFrame>(new { command = "view-frame", index = 0 }));
                }
                foreach (Task<Snapshot> task in pending)
                {
                    Snapshot value = task.GetAwaiter().GetResult();
                    if (value.state != "Offline" || value.version != "0.10.13") throw new Exception("Concurrent helper replies mixed up");
                }
                foreach (Task<ViewFrame> frame in frames)
                {
                    if (frame.GetAwaiter().GetResult().info == null)
                        throw new Exception("Concurrent frame reply mixed up");
                }
                // check(true) only adds to the count, because the loops above already threw on any
                // mismatch.
                check(true, "Concurrent background helper requests keep their matching replies");
            }
            using (RemoteForm form = new RemoteForm(false))
            {
                form.Preview(Path.Combine(output, "ui-offline.png"));
                check(form.Controls.Count > 0, "Offline UI renders");
                // The snapshot is built locally, so this renders the connected layout without any
                // network traffic.
                form.Render(new Snapshot
                {
                    state = "Running", peerId = "fixture-local", address = "100.64.0.10",
                    name = "aldevel-test", receiving = true, code = "ABCDEFGHIJKLMNOP",
                    expires = DateTime.UtcNow.AddMinutes(10).ToString("o"), lastTest = "Synthetic preview only",
                    peers = new Peer[] { new Peer { peerId = "fixture-family", name = "aldevel-family", ip = "100.64.0.11", online = true, os = "windows" } }
                });
                form.Preview(Path.Combine(output, "ui-connected-fixture.png"));
                check(true, "Connected fixture UI renders");
            }
            // Each suite returns how many checks it passed, and these are added to the local
            // count.
            checks += AccessPermissionTests.Run(output);
            checks += HostAvailabilityTests.Run(output);
            checks += InstalledHostTests.Run(output);
            checks += PublicNetworkingTests.Run(output);
            checks += ClipboardTests.Run(output);
            checks += TextClipboardTests.Run(output);
            checks += QuickConnectTests.Run(output);
            checks += PcDescriptionTests.Run(output);
            checks += UpdateTests.Run(output);
            checks += FileTransferTests.Run(output);
            checks += VirtualClipboardTests.Run(output);
            checks += DesktopOptionsTests.Run(output);
            checks += DisplaySwitchTests.Run(output);
            checks += ScreenTests.Run(output);
            checks += ViewerPerformanceTests.Run(output);
            checks += ScreenTileTests.Run(output);
            checks += InputTests.Run(output);
            checks += InputPumpTests.Run(output);
            checks += ViewerWindow.TestQualitySelection(output);
            // RESULT.txt holds the total, and adds a note when a suite left the mouse-limitation
            // marker.
            File.WriteAllText(Path.Combine(output, "RESULT.txt"),
                checks + " desktop/helper checks passed. UI connected state is synthetic; no live connection was performed.\r\n"
                + (File.Exists(Path.Combine(output, "NATIVE-MOUSE-LIMITATION.txt")) ? "Native mouse click/wheel checks skipped: the owned test window was obstructed. See NATIVE-MOUSE-LIMITATION.txt.\r\n" : ""));
            return 0;
        }
    }

    /// <summary>
    /// A navy panel that draws a rounded one-pixel border around a hosted text box. The border is
    /// WindowText in high contrast, the accent colour while focus is inside, and a fixed blue
    /// otherwise.
    /// </summary>
    sealed class ConsoleInput : Panel
    {
        public ConsoleInput()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = AppTheme.Navy;
            Padding = new Padding(12, 8, 12, 8);
        }
        /// <summary>
        /// Hides Control.DeviceDpi with the value from ScreenDpi.Of, and the border radius and
        /// padding are scaled by it.
        /// </summary>
        internal new int DeviceDpi { get { return ScreenDpi.Of(this); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Below three pixels the inset rectangle would be empty or negative, so nothing is
            // drawn.
            if (Width < 3 || Height < 3) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The half-pixel offset puts the one-pixel pen on whole pixels. The corner radius is 6
            // at 96 DPI, for example 9 at 144 DPI.
            using (System.Drawing.Drawing2D.GraphicsPath path = IconArtwork.Rounded(new RectangleF(.5f, .5f, Width - 1, Height - 1), 6 * DeviceDpi / 96f))
            using (Pen pen = new Pen(SystemInformation.HighContrast ? SystemColors.WindowText : ContainsFocus ? AppTheme.Accent : Color.FromArgb(80, 118, 159)))
                e.Graphics.DrawPath(pen, path);
        }
        /// <summary>
        /// Focus changes the border colour, so entering or leaving forces a repaint.
        /// </summary>
        protected override void OnEnter(EventArgs e) { base.OnEnter(e); Invalidate(); }
        protected override void OnLeave(EventArgs e) { base.OnLeave(e); Invalidate(); }
    }

    static class ConsoleDesign
    {
        internal static readonly Color Top = Color.FromArgb(12, 40, 69), Bottom = Color.FromArgb(7, 27, 46), Line = Color.FromArgb(38, 92, 136);
        /// <summary>
        /// Loaded images are kept for the process lifetime, and every caller receives the same
        /// shared Image instance.
        /// </summary>
        private static readonly Dictionary<string, Image> images = new Dictionary<string, Image>();

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

        internal static Image Image(string name)
        {
            Image value;
            if (images.TryGetValue(name, out value)) return value;
            // Artwork is read from embedded resources named "AldeVel.Console.<name>.png". A
            // missing resource throws instead of returning null.
            Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AldeVel.Console." + name + ".png");
            using (stream)
            {
                if (stream == null) throw new InvalidOperationException("Missing console artwork: " + name);
                // The image is copied into a new Bitmap so the resource stream can be closed. An
                // image made with FromStream needs its stream to stay open.
                using (Image loaded = System.Drawing.Image.FromStream(stream)) value = new Bitmap(loaded);
            }
            images.Add(name, value);
            return value;
        }

        internal static Control Artwork(string name, int width, int height)
        {
            return new PictureBox { Image = Image(name), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(width, height),
                BackColor = Color.Transparent, TabStop = false, Margin = Padding.Empty };
        }

        /// <summary>
        /// Controls that are not ThemeButton are left unchanged.
        /// </summary>
        internal static void Button(Button button, bool primary = false, string icon = null, bool quiet = false)
        {
            ThemeButton b = button as ThemeButton;
            if (b == null) return;
            b.ConsoleAppearance = true; b.ConsolePrimary = primary; b.ConsoleQuiet = quiet;
            b.ConsoleIcon = icon == null ? null : Image(icon);
            b.Invalidate();
        }

        internal static void Cue(TextBox box, string text)
        {
            // 0x1501 is EM_SETCUEBANNER, and wParam 1 keeps the hint visible while the box has
            // focus. Hooking HandleCreated reapplies it whenever the handle is recreated, and the
            // direct call covers a handle that already exists.
            box.HandleCreated += delegate { SendMessage(box.Handle, 0x1501, (IntPtr)1, text); };
            if (box.IsHandleCreated) SendMessage(box.Handle, 0x1501, (IntPtr)1, text);
            box.AccessibleName = text;
        }

        internal static Panel Input(TextBox box)
        {
            ConsoleInput host = new ConsoleInput { Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 2) };
            box.BorderStyle = BorderStyle.None; box.Dock = DockStyle.None; box.Margin = Padding.Empty;
            box.BackColor = AppTheme.Navy; host.Controls.Add(box);
            host.Layout += delegate {
                // DPI is floored at 96 and the side padding scales from 12 pixels, so at 192 DPI
                // it is 24. The box is centred vertically: a 40-pixel host with a 23-pixel box
                // gives y = 8. The box is never narrower than 1 pixel or placed closer than 2
                // pixels to the top.
                int dpi = Math.Max(96, host.DeviceDpi), pad = 12 * dpi / 96;
                box.SetBounds(pad, Math.Max(2, (host.Height - box.PreferredHeight) / 2), Math.Max(1, host.Width - pad * 2), box.PreferredHeight);
            };
            return host;
        }
    }
}
