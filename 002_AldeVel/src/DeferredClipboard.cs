/*
 * Holds the state of deferred file clipboard sessions. A source record pairs a notice with local
 * paths, an epoch and a host flag. A destination record links the received scope packet and the
 * published VirtualClipboard to a completion source that waits for the downloaded paths.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Forms;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace AldeVel {
    internal sealed class ClipboardSelectionException : IOException {
        public ClipboardSelectionException(string message) : base(message) { }
    }
    internal sealed class DeferredSource {
        public FileNotice Notice;
        public string[] Paths;
        public string Epoch;
        public bool Host;
        public uint Sequence;
        public DeferredSource() { }
        public DeferredSource(FileNotice notice, string[] paths, string epoch, bool host) { Notice = notice; Paths = paths; Epoch = epoch; Host = host; }
    }
    internal sealed class DeferredDestination {
        public FileNotice Notice;
        public TextClipboardPacket Scope;
        public VirtualClipboard Data;
        public uint Sequence;
        public bool Downloading;
        /// <summary>
        /// Completed with the materialised paths or faulted by Dispose. TrySetException leaves a
        /// result that is already set untouched.
        /// </summary>
        public readonly TaskCompletionSource<string[]> Ready = new TaskCompletionSource<string[]>();
        /// <summary>
        /// Comes from the scope packet and is null until Scope is assigned.
        /// </summary>
        public string Epoch { get { return Scope == null ? null : Scope.epoch; } }
        // Ends this paste: a waiting download fails and the published clipboard is withdrawn.
        public void Dispose() { Ready.TrySetException(new IOException("File clipboard session ended.")); try { if (Data != null) Data.ClearIfCurrent(); } catch (System.Runtime.InteropServices.COMException) { } }
    }
}
