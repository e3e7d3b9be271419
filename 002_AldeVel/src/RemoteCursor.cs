using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace AldeVel {
    // Samples the actual Windows pointer shape under RDP. The result is a
    // closed vocabulary for exact system cursor resources, not an arbitrary
    // Windows HCURSOR identifier.
    public static class RemoteCursor {
        // Fixed Windows ordinals for IDC_ARROW through IDC_HELP. These keep
        // the sampled key independent of localized cursor names.
        static readonly int[] ids = {
            32512, 32513, 32514, 32515, 32516, 32642, 32643, 32644, 32645,
            32646, 32648, 32649, 32650, 32651
        };
        /// <summary>
        /// Must stay index-aligned with ids; Sample returns names[i] for a match on ids[i].
        /// </summary>
        static readonly string[] names = {
            "arrow", "text", "wait", "cross", "up", "nwse", "nesw", "we",
            "ns", "move", "no", "hand", "busy", "help"
        };
        [StructLayout(LayoutKind.Sequential)]
        struct CursorInfo { public int Size; public int Flags; public IntPtr Handle; public Point Position; }
        [DllImport("user32.dll")] static extern bool GetCursorInfo(ref CursorInfo info);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr LoadCursor(IntPtr instance, IntPtr name);
        public static string Sample(Rectangle bounds) {
            try {
                CursorInfo info = new CursorInfo();
                // GetCursorInfo needs Size set to the struct size before the call.
                info.Size = Marshal.SizeOf(typeof(CursorInfo));
                // Resolve only cursors inside the active viewport; a global
                // screen cursor over another monitor must still stay arrow.
                if (!GetCursorInfo(ref info) || (info.Flags & 1) == 0
                    || !bounds.Contains(info.Position)) return "arrow";
                // Shared system cursors loaded by ordinal return the same handle each time, so a
                // handle match identifies the shape.
                for (int i = 0; i < ids.Length; i++)
                    if (info.Handle == LoadCursor(IntPtr.Zero, new IntPtr(ids[i]))) return names[i];
            } catch {}
            // Failures and unmatched handles both yield arrow, so callers always get a name from
            // the closed vocabulary.
            return "arrow";
        }
        /// <summary>
        /// Maps a sampled name back to a WinForms cursor; "arrow", null and unknown names all give
        /// Cursors.Arrow.
        /// </summary>
        internal static Cursor Local(string shape) {
            switch (shape) {
                case "text": return Cursors.IBeam;
                case "wait": return Cursors.WaitCursor;
                case "cross": return Cursors.Cross;
                case "up": return Cursors.UpArrow;
                case "nwse": return Cursors.SizeNWSE;
                case "nesw": return Cursors.SizeNESW;
                case "we": return Cursors.SizeWE;
                case "ns": return Cursors.SizeNS;
                case "move": return Cursors.SizeAll;
                case "no": return Cursors.No;
                case "hand": return Cursors.Hand;
                case "busy": return Cursors.AppStarting;
                case "help": return Cursors.Help;
                default: return Cursors.Arrow;
            }
        }
    }
}
