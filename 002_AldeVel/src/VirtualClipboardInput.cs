using System.Runtime.InteropServices;

namespace AldeVel
{
    /// <summary>Releases modifier keys that are still down locally, so a local drop is a plain copy.</summary>
    internal static class VirtualClipboardInput
    {
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] static extern void keybd_event(byte key, byte scan, uint flags, System.UIntPtr extra);

        public static void ClearModifiers()
        {
            foreach (byte key in new byte[] { 0x10, 0x11, 0x12, 0x5B, 0x5C })
                if ((GetAsyncKeyState(key) & 0x8000) != 0) keybd_event(key, 0, 2, System.UIntPtr.Zero);
        }
    }
}
