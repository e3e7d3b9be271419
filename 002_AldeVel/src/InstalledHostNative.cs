using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace AldeVel
{
    // The Windows calls of the installed host: the console session, its signed-in user, the input desktop,
    // named-pipe peers, and starting AldeVel.exe in a user's session (as that user, or as SYSTEM for the agent).
    internal static class InstalledHostNative
    {
        // A process started in another session; disposing it ends the process if it still runs.
        internal sealed class Child : IDisposable
        {
            readonly IntPtr process;
            readonly uint id;
            internal Child(IntPtr process, uint id) { this.process = process; this.id = id; }
            internal uint Id { get { return id; } }
            internal bool Exited { get { return WaitForSingleObject(process, 0) != WaitTimeout; } }
            public void Dispose()
            {
                if (!Exited) TerminateProcess(process, 1);
                CloseHandle(process);
            }
        }

        const uint WaitTimeout = 0x102, ReadObjects = 0x0001, TokenAll = 0xF01FF, MaximumAllowed = 0x02000000, UnicodeEnvironment = 0x400;
        const int TokenUser = 1, TokenSessionId = 12, ObjectName = 2, Impersonation = 2, Primary = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct StartupInfo
        {
            public int cb; public string reserved, desktop, title;
            public int x, y, width, height, columns, rows, fill, flags;
            public short show, reserved2; public IntPtr reserved3, input, output, error;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct ProcessInformation { public IntPtr process, thread; public uint processId, threadId; }

        [DllImport("kernel32.dll")] internal static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("kernel32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
        [DllImport("kernel32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] internal static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
        [DllImport("wtsapi32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool WTSQueryUserToken(uint session, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool GetTokenInformation(IntPtr token, int type, IntPtr information, int length, out int returned);
        [DllImport("advapi32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr duplicate);
        [DllImport("advapi32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool SetTokenInformation(IntPtr token, int type, ref uint value, int length);
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool CreateProcessAsUser(IntPtr token, string application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation information);
        [DllImport("userenv.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
        [DllImport("userenv.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool DestroyEnvironmentBlock(IntPtr environment);
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)] static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool CloseHandle(IntPtr handle);
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", CharSet = CharSet.Unicode, SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder information, int length, out int needed);
        [DllImport("user32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool SetThreadDesktop(IntPtr desktop);
        [DllImport("user32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool CloseDesktop(IntPtr desktop);

        // The SID of the user signed in to the session; fails when nobody is.
        internal static string ActiveUserSid(uint session)
        {
            IntPtr token = UserToken(session);
            try { return TokenSid(token); }
            finally { CloseHandle(token); }
        }

        // Whether the desktop that receives input (Default, Winlogon, or the secure UAC desktop) has this name.
        internal static bool IsActiveDesktop(string name)
        {
            IntPtr desktop = OpenInputDesktop(0, false, ReadObjects);
            if (desktop == IntPtr.Zero) return false;
            try
            {
                StringBuilder text = new StringBuilder(256); int needed;
                return GetUserObjectInformation(desktop, ObjectName, text, text.Capacity * 2, out needed) && string.Equals(text.ToString(), name, StringComparison.OrdinalIgnoreCase);
            }
            finally { CloseDesktop(desktop); }
        }

        // Moves the calling thread to the desktop that receives input, so the agent captures and controls the sign-in screen too.
        internal static void FollowInputDesktop()
        {
            IntPtr desktop = OpenInputDesktop(0, false, MaximumAllowed);
            if (desktop == IntPtr.Zero) throw new Win32Exception();
            if (!SetThreadDesktop(desktop)) { int error = Marshal.GetLastWin32Error(); CloseDesktop(desktop); throw new Win32Exception(error); }
            if (followed != IntPtr.Zero) CloseDesktop(followed);
            followed = desktop;
        }
        [ThreadStatic] static IntPtr followed;

        // The clipboard/consent helper: AldeVel.exe <pipe> <service pid>, as the signed-in user whose SID the pipe admits.
        internal static Child StartUserBroker(uint session, string pipe, int parent, string userSid)
        {
            IntPtr token = UserToken(session);
            try
            {
                if (TokenSid(token) != userSid) throw new IOException("The Windows user changed.");
                return Start(token, pipe + " " + parent);
            }
            finally { CloseHandle(token); }
        }

        // The desktop agent: AldeVel.exe --host-agent <pipe> <service pid>, as SYSTEM in the console session.
        internal static Child StartAgent(uint session, string pipe, int parent)
        {
            IntPtr own, token;
            if (!OpenProcessToken(GetCurrentProcess(), TokenAll, out own)) throw new Win32Exception();
            try { if (!DuplicateTokenEx(own, MaximumAllowed, IntPtr.Zero, Impersonation, Primary, out token)) throw new Win32Exception(); }
            finally { CloseHandle(own); }
            try
            {
                if (!SetTokenInformation(token, TokenSessionId, ref session, 4)) throw new Win32Exception();
                return Start(token, "--host-agent " + pipe + " " + parent);
            }
            finally { CloseHandle(token); }
        }

        static IntPtr UserToken(uint session)
        {
            IntPtr token;
            if (!WTSQueryUserToken(session, out token)) throw new IOException("No Windows user is signed in.");
            return token;
        }

        static string TokenSid(IntPtr token)
        {
            int size;
            GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out size);
            IntPtr buffer = Marshal.AllocHGlobal(Math.Max(size, 1));
            try
            {
                if (!GetTokenInformation(token, TokenUser, buffer, size, out size)) throw new Win32Exception();
                return new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        static Child Start(IntPtr token, string arguments)
        {
            string exe = Path.Combine(InstalledHost.Folder, "AldeVel.exe");
            InstalledHost.NormalPath(exe);
            IntPtr environment;
            if (!CreateEnvironmentBlock(out environment, token, false)) throw new Win32Exception();
            try
            {
                StartupInfo startup = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)), desktop = @"winsta0\default" };
                ProcessInformation started;
                if (!CreateProcessAsUser(token, exe, new StringBuilder("\"" + exe + "\" " + arguments), IntPtr.Zero, IntPtr.Zero, false, UnicodeEnvironment, environment, InstalledHost.Folder, ref startup, out started))
                    throw new Win32Exception();
                CloseHandle(started.thread);
                return new Child(started.process, started.processId);
            }
            finally { DestroyEnvironmentBlock(environment); }
        }
    }
}
