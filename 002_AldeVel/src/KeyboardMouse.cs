using System.Runtime.InteropServices;

namespace AldeVel
{
    // Reads the local pointer position without Windows Forms (usable from any thread).
    public static class KeyboardMouse
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct Point { public int x, y; }
        [DllImport("user32.dll")] static extern bool GetCursorPos(out Point point);

        public static void ReadCursor(out Point point) { if (!GetCursorPos(out point)) point = new Point(); }
    }
}
