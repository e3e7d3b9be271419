using System;

namespace AldeVel
{
    /// <summary>The local clipboard as the target of received files. Disposing it withdraws a pending
    /// clipboard copy that this app announced but never completed.</summary>
    internal sealed class LocalFileClipboard : IDisposable
    {
        public static void Publish(string[] paths) { ClipboardNative.SetFiles(paths); }

        public void Dispose()
        {
            if (System.Windows.Forms.Clipboard.ContainsData(ClipboardNative.PendingFormat)) System.Windows.Forms.Clipboard.Clear();
        }
    }
}
