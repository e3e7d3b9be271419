using System;
using System.Runtime.InteropServices;

namespace AldeVel
{
    // Whether the focused window of this desktop shows a text caret (sent with each captured frame).
    public static class TextInputFocus
    {
        [StructLayout(LayoutKind.Sequential)]
        struct GuiThreadInfo
        {
            public int size, flags;
            public IntPtr active, focus, capture, menuOwner, moveSize, caret;
            public int left, top, right, bottom;
        }
        [DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);

        public static bool Sample()
        {
            GuiThreadInfo info = new GuiThreadInfo { size = Marshal.SizeOf(typeof(GuiThreadInfo)) };
            return GetGUIThreadInfo(0, ref info) && info.caret != IntPtr.Zero;
        }
    }
}
