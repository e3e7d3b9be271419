using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>
    /// Control.DeviceDpi (.NET 4.7+) is missing from Mono's Windows Forms. Controls of the app hide it with
    /// <c>new int DeviceDpi { get { return ScreenDpi.Of(this); } }</c>: the real value on Windows, 96 under Mono.
    /// </summary>
    static class ScreenDpi
    {
        static readonly bool mono = Type.GetType("Mono.Runtime") != null;

        internal static int Of(Control control) { return mono ? 96 : Device(control); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Device(Control control) { return control.DeviceDpi; }
    }
}
