/*
 * Global low-level hooks for the viewer. A keyboard hook asks a routing function whether to
 * swallow each key event. ShortcutRouting decides, per Windows or Alt key, whether a press belongs
 * to the remote side or stays local. A mouse hook running on its own message-loop thread reports
 * the window under each button press. LocalClickBoundary records whether such a press landed
 * outside a target window. The keyboard callback runs on the constructing thread, while the mouse
 * callback runs on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AldeVel {
    internal sealed class ShortcutRouting {
        /// <summary>
        /// owned holds keys whose press was forwarded, and its value says whether later events
        /// still reach send. local holds keys whose press stayed local, kept until release so a key
        /// already held down locally is never forwarded partway through.
        /// </summary>
        readonly Dictionary<int, bool> owned = new Dictionary<int, bool>();
        readonly HashSet<int> local = new HashSet<int>();
        internal bool HasLocalModifier { get { return local.Count > 0; } }
        /// <summary>
        /// Stops forwarding but keeps each key owned. Its later key-up is still swallowed instead
        /// of reaching the local system without a matching press.
        /// </summary>
        internal void Release() { foreach (var key in new List<int>(owned.Keys)) owned[key] = false; }
        /// <summary>
        /// Returns true when the event must be swallowed locally. Example: with active set, LMenu
        /// down is stored as owned, sent and swallowed. After Release, its key-up is removed from
        /// owned, not sent, and still swallowed.
        /// </summary>
        internal bool Route(int key, bool down, bool injected, bool active,
            bool windowsKeys, Action<int, bool> send) {
            // Injected events, and any key other than the Windows and Alt keys, are never routed.
            if (injected || !(key == (int)Keys.LWin ||
                key == (int)Keys.RWin ||
                key == (int)Keys.Menu ||
                key == (int)Keys.LMenu ||
                key == (int)Keys.RMenu)) return false;
            bool own;
            if (owned.TryGetValue(key, out own)) {
                if (!down) owned.Remove(key);
                if (own && active) send(key, down);
                return true;
            }
            // A key-up for a key with no forwarded press clears local tracking and passes through.
            if (!down) { local.Remove(key); return false; }
            if (local.Contains(key)) return false;
            // Windows keys also need windowsKeys, while Alt needs only active. Example: active
            // set, windowsKeys false, LWin down → the key goes into local and passes through until
            // it is released.
            if (!active || !(!(key == (int)Keys.LWin ||
                key == (int)Keys.RWin) || windowsKeys)) {
                local.Add(key); return false; }
            owned[key] = true; send(key, true); return true;
        }
    }

    internal sealed class ViewerKeyboardHook : IDisposable {
        [StructLayout(LayoutKind.Sequential)]
        struct KeyData {
            public uint key, scan, flags, time; public UIntPtr extra;
        }
        delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetWindowsHookEx(int type, HookProc callback, IntPtr module, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Held in a field so the delegate handed to native code stays reachable while the hook is
        /// installed.
        /// </summary>
        readonly HookProc callback; readonly Func<int, bool, bool, bool> route;
        IntPtr hook;
        internal ViewerKeyboardHook(Func<int, bool, bool, bool> handler) {
            route = handler; callback = Process;
            // 13 is WH_KEYBOARD_LL. Thread 0 makes the hook global.
            hook = SetWindowsHookEx(13, callback, GetModuleHandle(null), 0);
            if (hook == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        IntPtr Process(int code, IntPtr message, IntPtr data) {
            int m = message.ToInt32();
            // Handles key-down, system-key-down, key-up and system-key-up. A negative code must go
            // straight to the next hook.
            if (code >= 0 && (m == 0x100 || m == 0x104 || m == 0x101 || m == 0x105)) {
                try {
                    var value = (KeyData)Marshal.PtrToStructure(data, typeof(KeyData));
                    // Flag 0x10 marks injected input. Returning 1 blocks the key. If route throws,
                    // the event falls through to the next hook.
                    if (route((int)value.key, m == 0x100 || m == 0x104,
                        (value.flags & 0x10) != 0)) return new IntPtr(1);
                } catch { }
            }
            return CallNextHookEx(hook, code, message, data);
        }
        public void Dispose() { if (hook != IntPtr.Zero) { UnhookWindowsHookEx(hook); hook = IntPtr.Zero; } }
    }

    internal sealed class LocalClickBoundary {
        private IntPtr target;
        private int pending;
        internal void SetTarget(IntPtr value) { Interlocked.Exchange(ref target, value); }
        internal void Observe(IntPtr value) {
            // CompareExchange with equal arguments is an atomic read. Each access uses
            // Interlocked, so the class can be called from different threads.
            if (value != Interlocked.CompareExchange(ref target, IntPtr.Zero, IntPtr.Zero)) Interlocked.Exchange(ref pending, 1);
        }
        /// <summary>
        /// Reports and clears the flag in one step, so each outside click is reported once.
        /// </summary>
        internal bool Take() { return Interlocked.Exchange(ref pending, 0) != 0; }
    }

    internal sealed class ViewerLocalClickHook : IDisposable {
        [StructLayout(LayoutKind.Sequential)]
        struct MouseData { public Point point; public uint mouseData, flags, time; public UIntPtr extra; }
        [StructLayout(LayoutKind.Sequential)]
        struct NativeMessage { public IntPtr window; public uint message; public UIntPtr wParam; public IntPtr lParam; public uint time; public Point point; public uint reserved; }
        delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetWindowsHookEx(int type, HookProc callback, IntPtr module, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll")] static extern int GetMessage(out NativeMessage message, IntPtr window, uint min, uint max);
        [DllImport("user32.dll")] static extern bool PeekMessage(out NativeMessage message, IntPtr window, uint min, uint max, uint remove);
        [DllImport("user32.dll")] static extern bool PostThreadMessage(uint thread, uint message, UIntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Point point);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        readonly HookProc callback; readonly Action<IntPtr> clicked; IntPtr hook;
        readonly Thread worker; readonly ManualResetEvent ready = new ManualResetEvent(false);
        readonly AutoResetEvent pulse=new AutoResetEvent(false);
        uint workerId; Exception startupError; int disposed;
        internal ViewerLocalClickHook(Action<IntPtr> handler) {
            clicked = handler; callback = Process;
            // WH_MOUSE_LL is delivered by the installing UI thread. Run the
            // native dispatcher here so WinForms owns no message pump or timer.
            worker = new Thread(Run) { IsBackground = true, Name = "AldeVel mouse observer" }; worker.Start();
            // ready is also set in Run's finally block, so a failed start wakes this wait early
            // and startupError is then rethrown.
            if (!ready.WaitOne(5000)) { Dispose(); throw new IOException("Mouse observer could not start."); }
            if (startupError != null) { Dispose(); throw startupError; }
        }
        void Run() {
            try {
                // This non-removing PeekMessage creates the thread's message queue before workerId
                // is published, so PostThreadMessage from Probe or Dispose can reach it.
                NativeMessage message; PeekMessage(out message, IntPtr.Zero, 0, 0, 0);
                workerId = GetCurrentThreadId();
                // A Dispose that ran before workerId was set could not post a quit, so the flag is
                // checked before the hook is installed.
                if (Volatile.Read(ref disposed) != 0) return;
                // 14 is WH_MOUSE_LL. Its callbacks are dispatched by the GetMessage loop below.
                hook = SetWindowsHookEx(14, callback, GetModuleHandle(null), 0);
                if (hook == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                ready.Set();
                // The loop ends on quit (0), on error (-1) or once disposed. 0x8001 is the Probe
                // ping.
                while (Volatile.Read(ref disposed) == 0 && GetMessage(out message, IntPtr.Zero, 0, 0) > 0)
                    if (message.message == 0x8001) pulse.Set();
            } catch (Exception error) { startupError = error; }
            finally { if (hook != IntPtr.Zero) { UnhookWindowsHookEx(hook); hook = IntPtr.Zero; } ready.Set(); }
        }
        internal bool IsAlive { get { return worker.IsAlive; } }
        /// <summary>
        /// Round-trips a ping through the worker's loop. It returns true only if the loop answers
        /// within 500 ms.
        /// </summary>
        internal bool Probe() { return PostThreadMessage(workerId, 0x8001, UIntPtr.Zero, IntPtr.Zero) && pulse.WaitOne(500); }
        IntPtr Process(int code, IntPtr message, IntPtr data) {
            int m = message.ToInt32();
            // Button-down messages for the left, right, middle and X buttons. The clicked window
            // is found with WindowFromPoint.
            if (code >= 0 && (m == 0x201 || m == 0x204 || m == 0x207 || m == 0x20B)) {
                try { clicked(WindowFromPoint(((MouseData)Marshal.PtrToStructure(data, typeof(MouseData))).point)); } catch { }
            }
            return CallNextHookEx(hook, code, message, data);
        }
        public void Dispose() {
            // Posts WM_QUIT (0x12) once, so GetMessage returns 0 and Run unhooks in its finally
            // block.
            if (Interlocked.Exchange(ref disposed, 1) == 0 && workerId != 0) PostThreadMessage(workerId, 0x12, UIntPtr.Zero, IntPtr.Zero);
            // Never joins from the worker thread itself. The events are disposed only after the
            // thread has exited, because Run still calls ready.Set in its finally block.
            if (!ReferenceEquals(Thread.CurrentThread, worker) && worker.Join(1000)) { ready.Dispose(); pulse.Dispose(); }
        }
    }
}
