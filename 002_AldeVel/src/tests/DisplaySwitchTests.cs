/*
 * Runs a fixed sequence of multi-monitor remote-control checks and writes the passing ones to a
 * report file in the output folder. Each check goes through a local pass delegate that throws on
 * the first failure, so Run either returns the number of passed checks or aborts naming the failed
 * one. It seeds two known-peer JSON files, then exercises access merging, monitor permission
 * filtering, input mapping onto a negative-coordinate screen, the input pump during a handover,
 * and viewer state read through reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AldeVel
{
    public static class DisplaySwitchTests
    {
        public static int Run(string output)
        {
            // A failed condition throws with the check text, so the report only ever holds PASS
            // lines.
            List<string> report = new List<string>(); Action<bool,string> pass = delegate(bool ok,string text) {
                if (!ok) throw new Exception(text); report.Add("PASS: "+text);
            };
            string appPath = Path.Combine(output, "known-app.json"), hostPath = Path.Combine(output, "known-host.json");
            string existing = new string('a',64), incoming = new string('b',64);
            File.WriteAllText(appPath, "[{\"key\":\""+existing+"\",\"name\":\"Existing PC\"}]");
            // The host file repeats the app file's key, adds a new key and one short key; the
            // check below expects exactly two peers from these four entries.
            File.WriteAllText(hostPath, "[{\"key\":\""+existing+"\",\"name\":\"Duplicate\"},{\"key\":\""+incoming+"\",\"name\":\"Incoming PC\"},{\"key\":\"invalid\",\"name\":\"Invalid\"}]");
            Peer[] peers = AccessRules.ReadKnown(new[] { appPath, hostPath });
            List<PcAccess> rows = AccessRules.Merge(new TrustedPc[0], peers, 1);
            pass(peers.Length == 2 && rows.Count == 2 && rows.TrueForAll(delegate(PcAccess r){ return r.Mode == AccessMode.None; }), "Incoming and offline PCs appear once with no automatic access grant");
            // The removed entry is keyed as "public:" plus the raw key, which is the form the
            // lookup below uses to find the rediscovered row.
            AccessRules.MergeRemoved(rows, new TrustedPc[] { new TrustedPc { peerId = "public:" + incoming, name = "Incoming PC", display = "main" } });
            pass(rows.Find(delegate(PcAccess r){ return r.Pc.peerId == "public:" + incoming; }).Removed, "A removed PC remains removed when rediscovered from the service cache");

            RemoteDisplay main = new RemoteDisplay { id = "main", name = "Screen 1", width = 1920, height = 1080, primary = true };
            // Screen 2 sits left of and above the primary, so the desktop union is x -1280..1920
            // and y -200..1080, the rectangle (-1280,-200,3200,1280) used below.
            RemoteDisplay left = new RemoteDisplay { id = "left", name = "Screen 2", x = -1280, y = -200, width = 1280, height = 1024 };
            RemoteDisplay[] displays = new[] { main, left };
            pass(MonitorCatalog.Permitted(displays, "*", false).Length == 2, "Explicit all-screen permission exposes both monitors");
            pass(MonitorCatalog.Permitted(displays, "left", false)[0] == left, "Single-monitor permission stays on its selected screen");
            pass(MonitorCatalog.Permitted(displays, "*", true).Length == 1 && MonitorCatalog.Permitted(displays, "*", true)[0] == main, "Secure desktop exposes only its main screen");
            // Permitted must throw IOException for an unknown screen id, and the check fails if it
            // returns anything instead.
            bool missing = false; try { MonitorCatalog.Permitted(displays, "missing", false); } catch (IOException) { missing = true; }
            pass(missing, "Missing permitted screen never silently expands access");
            PcAccess row = new PcAccess { Pc = new TrustedPc { peerId = "fixture", display = "main" }, Mode = AccessMode.App, Hours = 1 };
            // Copy must not share the TrustedPc with the original, or this edit would leak into
            // row.
            PcAccess copy = row.Copy(); copy.Pc.display = "*";
            pass(row.Pc.display == "main", "Discarding permission edits preserves original monitor scope");
            string wire = new JavaScriptSerializer().Serialize(left);
            // Serializing must keep raw x/y fields, including the negative -1280, and leave out
            // the Bounds property.
            pass(!wire.Contains("Bounds") && wire.Contains("\"x\":-1280"), "Monitor wire geometry excludes helper properties and preserves negative coordinates");

            Sink sink = new Sink(); InputInjector injector = new InputInjector(sink, null, null, false, null); try {
                injector.Activate("left", left.Bounds, new Rectangle(-1280, -200, 3200, 1280));
                injector.Apply("left", new InputEvent[]{ new InputEvent{ kind="move", x=0, y=0 } });
                // Main starts 1280 pixels into the 3200-wide union, so mapping its origin onto the
                // virtual desktop is expected to give a positive X.
                pass(sink.Last == Point.Empty && InputRules.MapHost(new Point(0,0), main.Bounds, new Rectangle(-1280,-200,3200,1280)).X > 0, "Mouse origin maps to the negative-coordinate screen");
                injector.Deactivate();
            } finally { injector.Dispose(); }

            int errors = 0, polls = 0;
            InputInjector pumped = new InputInjector(sink, null, null, true, null);
            try {
                // The poll delegate always answers with switching=true and allowed=false, echoing
                // the epoch it was given, while the error callback counts reports.
                InputPump pump = new InputPump(pumped, delegate(string id,string epoch){ Interlocked.Increment(ref polls); return Task.FromResult(new HostInput{ switching=true, allowed=false, epoch=epoch }); }, delegate(){ return true; }, delegate(string e,string m){ Interlocked.Increment(ref errors); }, null);
                pump.Start("fixture", "old", main.Bounds, main.Bounds);
                // Waits at most 1500 ms; the check needs at least one poll, an inactive injector
                // and no reported errors.
                SpinWait.SpinUntil(delegate(){ return polls > 0 && !pumped.Active; }, 1500); pass(polls > 0 && !pumped.Active && errors == 0, "Monitor handover pauses input without revoking permission");
                pump.Stop();
            } finally { pumped.Dispose(); }

            using (ViewerWindow viewer = new ViewerWindow((Engine)null, null, null)) {
                // CanControl, displaySelecting and fullScreenScreens are private, so renaming any
                // of them makes these lookups return null and the test throw.
                const System.Reflection.BindingFlags flags=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic;
                Type type = typeof(ViewerWindow);
                using (Bitmap frame = new Bitmap(64,48)) {
                    CapturedFrame encoded = ScreenGrab.Encode(frame, "high");
                    // An Active frame with control allowed under epoch "old" is what lets
                    // CanControl report true in the next check.
                    viewer.Display(new ViewFrame { info = new ViewInfo { state="Active", sequence=1, width=64, height=48, control = new ControlInfo { allowed=true, epoch="old" } },
                        image = Convert.ToBase64String(encoded.Bytes) });
                }
                pass((bool)type.GetMethod("CanControl", flags).Invoke(viewer,null), "Fixture begins with approved control");
                // Forcing displaySelecting on stands in for a monitor change in progress without
                // going through the UI.
                type.GetField("displaySelecting", flags).SetValue(viewer, true);
                pass(!(bool)type.GetMethod("CanControl", flags).Invoke(viewer,null), "Viewer cannot send clicks while changing monitors");
                viewer.Show();
                // Pumping messages lets the shown window finish handling them before full screen
                // is toggled.
                Application.DoEvents();
                viewer.SetFullScreen(true);
                Application.DoEvents();
                Control control = (Control)type.GetField("fullScreenScreens", flags).GetValue(viewer);
                pass(control.Visible && control.Text == "Screens", "Screen selector remains available in full-screen mode");
                viewer.SetFullScreen(false);
                pass(!control.Visible, "Floating selector hides after leaving full screen");
                viewer.Close();
            }

            File.WriteAllLines(Path.Combine(output, "MULTISCREEN-CHECKS.txt"), report);
            return report.Count;
        }

        /// <summary>
        /// Only the last mouse position is recorded, while button, wheel and key input is discarded
        /// and the sink reports itself available.
        /// </summary>
        private sealed class Sink : IInputSink
        {
            public bool Available { get { return true; } }
            public Point Last;
            public void Move(Point p) { Last = p; }
            public void Button(int button, bool down) {}
            public void Wheel(int delta) {}
            public void Key(int key, bool down) {}
        }
    }
}
