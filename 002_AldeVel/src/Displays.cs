/*
 * Lists the connected monitors through user32 and describes each as a RemoteDisplay record. Read
 * enumerates the monitors, sorts them with the primary first and the rest left to right, and names
 * them "Screen 1", "Screen 2" and so on in that order. Find, Primary and Permitted then pick which
 * of those records a session may show. DisplayList and DisplayChange carry display data in a form
 * JavaScriptSerializer can handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace AldeVel
{
    public sealed class RemoteDisplay
    {
        public string id { get; set; }
        public string name { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public bool primary { get; set; }
        /// <summary>
        /// Marked ScriptIgnore so JavaScriptSerializer emits only the separate coordinates, not
        /// this computed rectangle.
        /// </summary>
        [ScriptIgnore] public Rectangle Bounds { get { return new Rectangle(x, y, width, height); } }
    }

    public sealed class DisplayChange
    {
        public string id { get; set; }
        public string token { get; set; }
    }

    public sealed class DisplayList
    {
        public string epoch { get; set; }
        public string protocol { get; set; }
        public RemoteDisplay[] displays { get; set; }
        public string current { get; set; }
        public bool pending { get; set; }
        public long sequence { get; set; }
    }

    public static class MonitorCatalog
    {
        // MonitorEnumProc marshals the HMONITOR as the first callback argument.
        private delegate bool Enumerate(IntPtr monitor, IntPtr dc, IntPtr rectangle, IntPtr data);
        /// <summary>
        /// Laid out like the Win32 MONITORINFOEX structure: size, monitor and work rectangles,
        /// flags, and a 32-character device name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Info
        {
            public int size;
            public Rect monitor;
            public Rect work;
            public uint flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string device;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, Enumerate callback, IntPtr data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref Info info);

        public static RemoteDisplay[] Read()
        {
            List<RemoteDisplay> result = new List<RemoteDisplay>();
            bool failed = false;
            Enumerate callback = delegate(IntPtr monitor, IntPtr dc, IntPtr rectangle, IntPtr data)
            {
                // GetMonitorInfo uses the size field to tell which structure it was given. Setting
                // it to the full size is what makes Windows fill in the device name.
                Info info = new Info(); info.size = Marshal.SizeOf(typeof(Info));
                // Returning false stops the enumeration, and the flag makes Read throw instead of
                // returning a partial list.
                if (!GetMonitorInfo(monitor, ref info)) { failed = true; return false; }
                // Monitors left of the primary have negative coordinates, so one spanning left
                // -1920 to right 0 gets x -1920 and width 1920. Flag bit 1 is
                // MONITORINFOF_PRIMARY.
                result.Add(new RemoteDisplay {
                    id = info.device,
                    x = info.monitor.left,
                    y = info.monitor.top,
                    width = info.monitor.right - info.monitor.left,
                    height = info.monitor.bottom - info.monitor.top,
                    primary = (info.flags & 1U) != 0 });
                return true;
            };
            if (!EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero) || failed || result.Count < 1)
                throw new System.IO.IOException("Windows could not list the connected screens.");
            result.Sort(delegate(RemoteDisplay a, RemoteDisplay b) {
                // The reversed comparison puts the primary (true) ahead of the rest. Ties then go
                // by x, then y, and finally device id, so the order does not change between calls.
                int order = b.primary.CompareTo(a.primary);
                if (order == 0) order = a.x.CompareTo(b.x);
                if (order == 0) order = a.y.CompareTo(b.y);
                return order == 0 ? string.CompareOrdinal(a.id, b.id) : order;
            });
            // Names follow the sort order. With a primary at x 0 and another screen at x -1920,
            // the primary is Screen 1 and the other is Screen 2.
            for (int i = 0; i < result.Count; i++) result[i].name = "Screen " + (i + 1);
            return result.ToArray();
        }

        public static RemoteDisplay Find(RemoteDisplay[] items, string id)
        {
            foreach (RemoteDisplay item in items) if (item.id == id) return item;
            return null;
        }

        public static RemoteDisplay Primary(RemoteDisplay[] items)
        {
            foreach (RemoteDisplay item in items) if (item.primary) return item;
            // Falls back to the first entry when none is flagged primary. An empty array would
            // throw here, but Read never returns one.
            return items[0];
        }

        /// <summary>
        /// When secure is true, only the primary screen is returned, whatever the scope. Otherwise
        /// "*" allows every screen and an empty scope means the primary. Any other scope must match
        /// the device id of a screen that is still connected, or IOException is thrown.
        /// </summary>
        public static RemoteDisplay[] Permitted(RemoteDisplay[] items, string scope, bool secure)
        {
            if (secure) return new[] { Primary(items) };
            if (scope == "*") return items;
            RemoteDisplay one = string.IsNullOrEmpty(scope) ? Primary(items) : Find(items, scope);
            if (one == null) throw new System.IO.IOException("The permitted screen is no longer connected. Update this PC's access permissions.");
            return new[] { one };
        }

        public static string Label(RemoteDisplay d)
        {
            // For example, a 1920 by 1080 primary screen reads "Screen 1 (main) - 1920 x 1080".
            return d.name + (d.primary ? " (main)" : "") + " - " + d.width + " x " + d.height;
        }
    }
}
