using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace AldeVel
{
    public static class ScreenTests
    {
        static Button FindButton(Control parent, String text)
        {
            foreach (Control child in parent.Controls)
            {
                Button button = child as Button;
                if (button != null && button.Text == text && button.Visible) return button;
                Button nested = FindButton(child, text);
                if (nested != null) return nested;
            }
            return null;
        }
        static bool ButtonVisible(Control parent, String text)
        {
            Button b = FindButton(parent, text);
            return b != null && b.Visible && b.Width > 80 && b.Height > 20 && b.Parent.ClientRectangle.Contains(b.Bounds);
        }
        static void Preview(Form form, String file)
        {
            form.Show();
            Application.DoEvents();
            using (Bitmap shot = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width, shot.Height)); shot.Save(file, ImageFormat.Png); }
            form.Hide();
        }
        public static int Run(string output)
        {
            int checks = 0;
            System.Action<bool, String> ok = delegate(bool cond, String name) { if (!cond) throw new Exception(name); checks++; };
            using (Bitmap fixture = new Bitmap(2560, 1440))
            {
                using (Graphics g = Graphics.FromImage(fixture))
                {
                    g.Clear(Color.FromArgb(25, 65, 95));
                    g.FillRectangle(Brushes.Teal, 100, 200, 700, 600);
                    using (Font title = new Font("Segoe UI", 48, FontStyle.Bold), body = new Font("Segoe UI", 24))
                    {
                        g.DrawString("ALDEVEL - TEST DESKTOP", title, Brushes.White, 100, 80);
                        g.DrawString("Synthetic pixels only - no private screen content", body, Brushes.White, 100, 900);
                    }
                }
                CapturedFrame frame = ScreenGrab.Encode(fixture, "high");
                ok(frame.Width == 2560 && frame.Height == 1440, "Capture scales within frame bounds");
                ok(frame.Bytes.Length <= 4 * 1024 * 1024, "JPEG size is bounded");
                CapturedFrame small = ScreenGrab.Encode(fixture, "balanced");
                ok(small.Width == 1600 && small.Height == 900 && small.Bytes.Length < frame.Bytes.Length, "Less data reduces resolution and transfer size");
                String encoded = Convert.ToBase64String(frame.Bytes);
                using (Bitmap decoded = ScreenGrab.Decode(encoded, frame.Width, frame.Height)) ok(decoded.Width == 2560 && decoded.Height == 1440, "JPEG round trip");
                bool rejected = false;
                try { using (Bitmap wrong = ScreenGrab.Decode(encoded, 42, 42)) { } } catch (IOException) { rejected = true; }
                ok(rejected, "Mismatched frame dimensions rejected");
                using (ViewerWindow view = new ViewerWindow((Engine)null, null, null))
                {
                    view.Display(new ViewFrame { info = new ViewInfo { state = "Waiting", peer = "fixture-pc", peerId = "fixture-peer" } });
                    ok(!view.HasImage, "No screen while waiting for acceptance");
                    view.Display(new ViewFrame { info = new ViewInfo { state = "Active", peer = "fixture-pc", peerId = "fixture-peer", width = frame.Width, height = frame.Height, sequence = 1 }, image = encoded });
                    ok(view.HasImage, "Viewer displays decoded frame");
                    view.Show(); Application.DoEvents(); ok(ButtonVisible(view, "Disconnect"), "Viewer disconnect is visibly reachable");
                    view.Preview(Path.Combine(output, "ui-viewer-fixture.png"));
                    view.Display(new ViewFrame { info = new ViewInfo { state = "Ended", error = "Sharing stopped" } });
                    ok(!view.HasImage, "Stopping removes last image");
                }
            }
            bool accepted = false, declined = false, stopped = false;
            ScreenInfo all = new ScreenInfo { id = "fixture", peer = "family-pc (synthetic preview)", peerId = "fixture-family", ip = "100.64.0.11" };
            using (ConsentWindow prompt = new ConsentWindow(all, delegate(Rectangle b) { accepted = true; }, delegate() { declined = true; })) { prompt.Show(); Application.DoEvents(); ok(!accepted, "Showing prompt does not grant consent"); ok(prompt.AcceptButton == prompt.DeclineView, "Enter defaults to decline"); using (Bitmap shot = new Bitmap(prompt.Width, prompt.Height)) { prompt.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width, shot.Height)); shot.Save(Path.Combine(output, "ui-consent-fixture.png"), ImageFormat.Png); } prompt.DeclineView.PerformClick(); Application.DoEvents(); ok(declined && !accepted, "Decline grants no consent"); }
            ScreenInfo picker = all;
            using (ConsentWindow prompt = new ConsentWindow(picker, delegate(Rectangle b) { accepted = true; }, delegate() { })) { prompt.Show(); Application.DoEvents(); prompt.AcceptView.PerformClick(); Application.DoEvents(); ok(accepted, "Explicit Accept selects a display"); }
            stopped = false;
            using (SharingBanner banner = new SharingBanner("fixture-pc", Screen.PrimaryScreen.Bounds, delegate() { stopped = true; }, null)) {
                banner.Show(); Application.DoEvents(); ok(ButtonVisible(banner, "Stop sharing"), "Floating Stop sharing is visibly reachable");
                FindButton(banner, "Stop sharing").PerformClick(); ok(stopped, "Floating stop button invokes revocation"); Preview(banner, Path.Combine(output, "ui-sharing-banner-fixture.png"));
            }
            using (RemoteForm form = new RemoteForm(false, null, null))
            {
                form.Render(new Snapshot { state = "Running", address = "100.64.0.10", sharing = picker });
                form.Show(); Application.DoEvents();
                ok(ButtonVisible(form, "STOP SHARING") && FindButton(form, "STOP SHARING").Enabled, "Main-window Stop sharing is visibly reachable");
                Preview(form, Path.Combine(output, "ui-sharing-fixture.png"));
            }
            using (Form target = new Form { ClientSize = new Size(320, 180), FormBorderStyle = FormBorderStyle.None, BackColor = Color.Magenta, StartPosition = FormStartPosition.Manual, Location = new Point(Screen.PrimaryScreen.WorkingArea.Left + 30, Screen.PrimaryScreen.WorkingArea.Top + 30), TopMost = true })
            {
                target.Paint += delegate(object sender, PaintEventArgs e) { e.Graphics.FillRectangle(Brushes.Magenta, 0, 0, 160, 180); e.Graphics.FillRectangle(Brushes.Lime, 160, 0, 160, 180); };
                target.Show(); target.BringToFront(); target.Activate(); target.Refresh();
                for (int pass = 0; pass < 5; pass++) { Application.DoEvents(); Thread.Sleep(100); }
                CapturedFrame frame = ScreenGrab.Capture(target.RectangleToScreen(target.ClientRectangle), "high");
                using (Bitmap decoded = ScreenGrab.Decode(Convert.ToBase64String(frame.Bytes), frame.Width, frame.Height))
                { Color left = decoded.GetPixel(80, 90), right = decoded.GetPixel(240, 90); ok(left.R > 80 && left.G < 40 && left.B > 80 && right.G > 80 && right.R < 40 && right.B < 40, "Native capture preserves the owned window's two colour regions"); File.WriteAllText(Path.Combine(output, "CAPTURE-COLOUR.txt"), "Owned synthetic window only. Captured magenta=" + left + "; lime=" + right + ". Colour intensity can differ with display colour management; region/channel checks passed.\r\n"); }
                target.Close();
            }
            File.WriteAllText(Path.Combine(output, "SCREEN-CHECKS.txt"), checks + " screen UI/capture checks passed. All previews contain synthetic fixtures; native capture tested only an owned two-colour window.\r\n");
            return checks;
        }
    }
}
