using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;

namespace AldeVel
{
    // IInputSink over user32 SendInput: absolute virtual-desktop mouse coordinates and virtual keys.
    public sealed class NativeInputSink : IInputSink
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct Input { public uint type; public Union data; }
        // MOUSEINPUT and KEYBDINPUT share the union, as in the x64 INPUT layout.
        [StructLayout(LayoutKind.Explicit)]
        public struct Union
        {
            [FieldOffset(0)] public int dx;
            [FieldOffset(4)] public int dy;
            [FieldOffset(8)] public int mouseData;
            [FieldOffset(12)] public uint mouseFlags;
            [FieldOffset(24)] public IntPtr mouseExtra;
            [FieldOffset(0)] public ushort vk;
            [FieldOffset(2)] public ushort scan;
            [FieldOffset(4)] public uint keyFlags;
            [FieldOffset(16)] public IntPtr keyExtra;
        }
        [DllImport("user32.dll", SetLastError = true)]
        static extern uint SendInput(uint count, Input[] inputs, int size);

        readonly Func<bool> available;

        public NativeInputSink(Func<bool> available) { this.available = available; }

        public bool Available { get { return available != null ? available() : ScreenGrab.Available(); } }

        public void Move(Point normalized) { Mouse(normalized.X, normalized.Y, 0x0001 | 0x4000 | 0x8000, 0); }

        public void Button(int button, bool down)
        {
            uint downFlag = button == 1 ? 0x0002u : button == 2 ? 0x0008u : 0x0020u;
            Mouse(0, 0, down ? downFlag : downFlag << 1, 0);
        }

        public void Wheel(int delta) { Mouse(0, 0, 0x0800, delta); }

        public void Key(int key, bool down)
        {
            bool extended = (key >= 33 && key <= 46) || key == 91 || key == 92 || key == 111 || key == 144 || key == 163 || key == 165;
            Send(new Input { type = 1, data = new Union { vk = (ushort)key, keyFlags = (extended ? 0x0001u : 0) | (down ? 0 : 0x0002u) } });
        }

        void Mouse(int x, int y, uint flags, int data) { Send(new Input { type = 0, data = new Union { dx = x, dy = y, mouseFlags = flags, mouseData = data } }); }

        static void Send(Input input)
        {
            if (SendInput(1, new[] { input }, Marshal.SizeOf(typeof(Input))) != 1) throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows did not accept the remote input.");
        }
    }
}
