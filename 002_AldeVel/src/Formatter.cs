using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>Shows a failure to the user over the window that asked for the action.</summary>
    internal static class Formatter
    {
        public static void Error(IWin32Window owner, string message)
        {
            var form = owner as Form;
            if (form != null && form.IsDisposed) owner = null;
            MessageBox.Show(owner, message, "AldeVel", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
