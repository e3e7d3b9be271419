/*
 * Publishes a list of virtual file entries to the Windows OLE clipboard as a file-group descriptor
 * plus one file-contents stream per file, and reads real files only when a reader asks for a
 * stream. Descriptor bytes and two four-byte marker formats are built in memory on each request. A
 * contents request runs Materialize, which starts the supplied fetch once, pumps messages until it
 * finishes, resolves entries against the returned paths and caches them. The permitted callback is
 * checked before, during and after that wait, so withdrawal also blocks cached files.
 * VirtualClipboardTests builds fixtures, pastes through a separate helper process and writes the
 * passed checks to a file.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Forms;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace AldeVel {
    // Own the native clipboard lifetime. File data is staged in read-only temporary files.
    // COM clipboard hand-off cannot hold process locks, so extraction revalidates the last scan.
    [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public sealed class VirtualClipboard : StandardOleMarshalObject, IDataObject, IDataObjectAsyncCapability {
        /// <summary>
        /// Validated in the constructor. The lindex values that readers pass for file contents
        /// index into this array.
        /// </summary>
        readonly VirtualEntry[] entries;
        /// <summary>
        /// Clipboard format ids are registered by name through DataFormats, so processes using the
        /// same name get the same id.
        /// </summary>
        internal static readonly short Descriptor = Format("FileGroupDescriptorW");
        internal static readonly short Contents = Format("FileContents");
        internal static readonly short Effect = Format("Preferred DropEffect");
        internal static readonly short Received = Format("AldeVel.ReceivedFiles.v1");
        /// <summary>
        /// Created unsignalled and not set anywhere in this class, so each wait on it in
        /// PumpMessages lasts up to its timeout.
        /// </summary>
        static readonly ManualResetEvent pumpEvent = new ManualResetEvent(false);
        const int DV_E_FORMATETC = unchecked((int)0x80040064);
        const int DV_E_LINDEX = unchecked((int)0x80040068);
        const int DV_E_DVASPECT = unchecked((int)0x8004006B);
        const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
        readonly Func<Task<string[]>> fetch;
        readonly Func<bool> allowed;
        /// <summary>
        /// The single fetch task for this object. paths caches its resolved result, so later pastes
        /// reuse the staged files.
        /// </summary>
        Task<string[]> pending;
        string[] paths;
        internal Action<string> Trace;
        internal Action<Exception> Failed;
        /// <summary>
        /// Set by the async-capability callbacks. InOperation reports true only between
        /// StartOperation and EndOperation.
        /// </summary>
        internal bool NativeStarted, NativeEnded; internal int NativeResult;

        [DllImport("ole32.dll")] static extern int OleSetClipboard(IDataObject data);
        [DllImport("ole32.dll")] static extern int OleIsCurrentClipboard(IDataObject data);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr memory);
        [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr memory);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr memory);
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)] static extern int SHCreateStreamOnFileEx(string path, uint mode, uint attributes, bool create, IntPtr template, out IntPtr stream);
        [DllImport("ole32.dll")] static extern void ReleaseStgMedium(ref STGMEDIUM medium);
        [DllImport("shell32.dll")] static extern int SHCreateStdEnumFmtEtc(uint count, [In] FORMATETC[] formats, out IEnumFORMATETC result);
        [DllImport("ole32.dll")]
        static extern int CoWaitForMultipleHandles(uint flags, uint milliseconds, uint count, IntPtr[] handles, out uint index);
        static short Format(string name) { return (short)DataFormats.GetFormat(name).Id; }
        // Callers are already asynchronous. Blocking receiver extraction keeps the
        // cross-process clipboard lifetime atomic; the UI thread pumps meanwhile.
        public void SetAsyncMode(bool value) { }
        /// <summary>
        /// Always reports synchronous mode, and SetAsyncMode ignores requests to change it.
        /// </summary>
        public void GetAsyncMode(out bool value) { value = false; }
        // Clipboard readers may be Shell's OLE implementation or another application
        // reached through an STA drag/clipboard thread. Mark only the native operation,
        // never this whole apartment: pumping it during forwarded COM calls causes
        // nested callback recursion and Windows clipboard STATUS_ACCESS_VIOLATION.
        public void StartOperation(IntPtr reserved) {
            NativeStarted = true; NativeEnded = false;
            if (Trace != null) Trace("StartOperation");
        }
        public void InOperation(out bool value) { value = NativeStarted && !NativeEnded; }
        public void EndOperation(int result, IntPtr reserved, uint effects) {
            NativeResult = result; NativeEnded = true;
            if (Trace != null) Trace("EndOperation " + result);
        }

        /// <summary>
        /// Validate runs before any field is stored, so a rejected list leaves no usable object.
        /// </summary>
        public VirtualClipboard(VirtualEntry[] list, Func<Task<string[]>> materialize, Func<bool> permitted) {
            VirtualSelection.Validate(list); entries = list; fetch = materialize; allowed = permitted;
        }
        // During this bounded COM wait, deliver clipboard revocation and selected-file
        // materialisation while ole32 is already blocked on this same-process row read.
        internal static void PumpMessages() {
            // DoEvents dispatches queued window messages. The COM wait then blocks for up to 5
            // milliseconds on pumpEvent, which limits how fast the polling loops that call this
            // can spin.
            Application.DoEvents(); uint ignored;
            CoWaitForMultipleHandles(28, 5, 1, new [] { pumpEvent.SafeWaitHandle.DangerousGetHandle() }, out ignored);
        }
        public void Publish() {
            // Initialises OLE on the calling thread before OleSetClipboard. A failing HRESULT
            // becomes an exception.
            Application.OleRequired();
            Marshal.ThrowExceptionForHR(OleSetClipboard(this));
        }
        /// <summary>
        /// OleIsCurrentClipboard returns S_OK (0) only while this exact object is on the clipboard.
        /// </summary>
        public bool IsCurrent { get { return OleIsCurrentClipboard(this) == 0; } }
        public void ClearIfCurrent() {
            // Clears only while this object is current, so a later copy from another application
            // is not wiped.
            if (IsCurrent) Marshal.ThrowExceptionForHR(OleSetClipboard(null));
        }
        static FORMATETC F(short format, TYMED medium, int index = -1) {
            return new FORMATETC { cfFormat = format, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = index, tymed = medium };
        }
        /// <summary>
        /// Builds the FILEGROUPDESCRIPTORW bytes: a 4-byte count, then a 592-byte record per entry.
        /// Each record holds a flags word, 32 zero bytes, an attribute word chosen by the directory
        /// flag, 24 zero bytes, the size's high and low halves, and the UTF-16 name padded to 520
        /// bytes. Two entries give 4 + 2 × 592 = 1188 bytes.
        /// </summary>
        internal byte[] Descriptors() {
            using (var stream = new MemoryStream()) using (var w = new BinaryWriter(stream, Encoding.Unicode)) {
                w.Write(entries.Length);
                foreach (VirtualEntry e in entries) {
                    w.Write(0x80004044); w.Write(new byte[32]);
                    w.Write((uint)(e.directory ? 0x10 : 0x80)); w.Write(new byte[24]);
                    // A 5 GiB size, 0x140000000, writes high half 1 and then low half 0x40000000.
                    w.Write((uint)(e.size >> 32)); w.Write((uint)e.size);
                    // Encoding.Unicode uses two bytes per UTF-16 unit, so a 4-character name takes
                    // 8 bytes and 512 zero bytes follow it.
                    byte[] name = Encoding.Unicode.GetBytes(e.name); w.Write(name); w.Write(new byte[520 - name.Length]);
                }
                return stream.ToArray();
            }
        }
        string[] Materialize() {
            // Checked before the cache, so withdrawal also blocks files staged by an earlier
            // paste.
            if (!allowed()) throw new IOException("Control or clipboard selection changed. Copy again.");
            if (paths != null) return paths;
            // A second reader arriving through the message pump while the first fetch runs is
            // refused rather than left waiting on the same task.
            if (pending != null && !pending.IsCompleted) throw new IOException("This paste is already in progress.");
            // fetch runs at most once per object. A faulted task stays in pending, so GetResult
            // rethrows its error on every later call.
            if (pending == null) pending = fetch();
            DateTime deadline = DateTime.UtcNow.AddHours(2);
            while (!pending.IsCompleted) {
                if (!allowed() || DateTime.UtcNow > deadline) throw new IOException("File paste was cancelled or control ended.");
                // Dispatches queued messages while waiting, including any work the fetch posts to
                // this thread.
                PumpMessages();
            }
            // Checked again because the selection can change while the fetch is finishing.
            if (!allowed()) throw new IOException("Control or clipboard selection changed.");
            // GetData indexes the resolved array by lindex, so it must line up with entries.
            paths = VirtualSelection.Resolve(entries, pending.GetAwaiter().GetResult());
            return paths;
        }

        /// <summary>
        /// Returns an HRESULT instead of throwing. GetData turns a failure here into an exception.
        /// </summary>
        public int QueryGetData(ref FORMATETC f) {
            if (Trace != null) Trace("Query " + DataFormats.GetFormat((ushort)f.cfFormat).Name + " " + f.lindex + " " + f.tymed + " " + f.dwAspect);
            if (f.dwAspect != DVASPECT.DVASPECT_CONTENT) return DV_E_DVASPECT;
            // Accepts lindex -1 through entries.Length - 1 when a stream medium is allowed. With 3
            // entries, lindex 3 or an HGLOBAL-only request returns DV_E_FORMATETC.
            if (f.cfFormat == Contents) return f.lindex >= -1 && f.lindex < entries.Length && (f.tymed & TYMED.TYMED_ISTREAM) != 0 ? 0 : DV_E_FORMATETC;
            // The descriptor and both marker formats are served only as HGLOBAL. Any other format
            // is unknown.
            return f.cfFormat == Descriptor || f.cfFormat == Effect || f.cfFormat == Received ? ((f.tymed & TYMED.TYMED_HGLOBAL) != 0 ? 0 : DV_E_FORMATETC) : DV_E_FORMATETC;
        }
        public void GetData(ref FORMATETC f, out STGMEDIUM medium) {
            if (Trace != null) Trace("Get " + DataFormats.GetFormat((ushort)f.cfFormat).Name + " " + f.lindex);
            medium = new STGMEDIUM();
            // Reuses the query rules so that QueryGetData and GetData always agree.
            Marshal.ThrowExceptionForHR(QueryGetData(ref f));
            // A query may pass -1, but a stream always needs one concrete file index.
            if (f.cfFormat == Contents && f.lindex < 0) throw new COMException("Choose a file index.", DV_E_LINDEX);
            if (f.cfFormat == Contents) {
                // Folders appear only in the descriptor and never get a contents stream.
                if (entries[f.lindex].directory) throw new COMException("Folders have no file stream.", DV_E_FORMATETC);
                try {
                    string[] physical = Materialize();
                    // Opens the staged file as an IStream. The stream is placed in the medium,
                    // which the caller releases.
                    Marshal.ThrowExceptionForHR(SHCreateStreamOnFileEx(physical[f.lindex], 32, 0, false, IntPtr.Zero, out IntPtr stream));
                    medium.tymed = TYMED.TYMED_ISTREAM; medium.unionmember = stream;
                } catch (Exception exception) {
                    if (Failed != null) Failed(exception);
                    throw;
                }
            } else {
                // Both the effect and the received formats get four bytes holding the
                // little-endian integer 1.
                byte[] bytes = f.cfFormat == Descriptor ? Descriptors() : new byte[] { 1, 0, 0, 0 };
                IntPtr memory = GlobalAlloc(0x0042, (UIntPtr)bytes.Length); // GMEM_MOVEABLE | GMEM_ZEROINIT.
                if (memory == IntPtr.Zero) throw new OutOfMemoryException();
                IntPtr data = GlobalLock(memory);
                // Frees the block when locking fails, so the handle does not leak.
                if (data == IntPtr.Zero) { GlobalFree(memory); throw new OutOfMemoryException(); }
                // Unlocks even if the copy throws. The unlocked handle then passes to the caller
                // inside the medium.
                try { Marshal.Copy(bytes, 0, data, bytes.Length); } finally { GlobalUnlock(memory); }
                medium.tymed = TYMED.TYMED_HGLOBAL; medium.unionmember = memory;
            }
        }
        // GetDataHere is OLE's optional caller-allocated transfer. Shell file drops use
        // IDataObject.GetData / IStream. Only an explicit data.GetDataHere call is traced.
        public IEnumFORMATETC EnumFormatEtc(DATADIR direction) {
            // Advertises four formats, listing contents once at lindex 0. Any direction other than
            // get throws.
            if (Trace != null) Trace("Enum " + direction);
            if (direction != DATADIR.DATADIR_GET) throw new NotImplementedException();
            IEnumFORMATETC result;
            FORMATETC[] formats = {
                F(Descriptor, TYMED.TYMED_HGLOBAL), F(Contents, TYMED.TYMED_ISTREAM, 0), F(Effect, TYMED.TYMED_HGLOBAL), F(Received, TYMED.TYMED_HGLOBAL)
            };
            Marshal.ThrowExceptionForHR(SHCreateStdEnumFmtEtc((uint)formats.Length, formats, out result));
            return result;
        }
        public void GetDataHere(ref FORMATETC f, ref STGMEDIUM m) { if (Trace != null) Trace("GetDataHere " + DataFormats.GetFormat((ushort)f.cfFormat).Name); throw new NotImplementedException(); }
        /// <summary>
        /// Echoes the request without a target device.
        /// </summary>
        public int GetCanonicalFormatEtc(ref FORMATETC f, out FORMATETC output) { output = f; output.ptd = IntPtr.Zero; return 0x00040130; }
        /// <summary>
        /// Stores nothing. It only releases the medium when the caller hands over ownership.
        /// </summary>
        public void SetData(ref FORMATETC f, ref STGMEDIUM m, bool release) { if (release) ReleaseStgMedium(ref m); }
        /// <summary>
        /// Change notifications are not offered, so the advise calls either fail or throw.
        /// </summary>
        public int DAdvise(ref FORMATETC f, ADVF a, IAdviseSink sink, out int connection) { connection = 0; return OLE_E_ADVISENOTSUPPORTED; }
        public void DUnadvise(int connection) { throw new NotImplementedException(); }
        public int EnumDAdvise(out IEnumSTATDATA data) { data = null; return OLE_E_ADVISENOTSUPPORTED; }
    }

    // These checks exercise the complete Windows contract:
    // Windows Shell publishes IDataObject, pastes a CFSTR_FILEDESCRIPTORW + FILEGROUPDESCRIPTORW
    // layout together with one CFSTR_FILECONTENTS IStream per file, materialises lazily,
    // preserves folders/empty items, rejects unsafe names, reuses staged temporary data
    // after a normal Paste, and drops it with ownership/revocation.
    public static class VirtualClipboardTests {
        [DllImport("ole32.dll")] static extern void ReleaseStgMedium(ref STGMEDIUM medium);
        [DllImport("ole32.dll")] static extern int OleGetClipboard(out IDataObject data);
        [DllImport("ole32.dll")] static extern int OleSetClipboard(IDataObject data);

        /// <summary>
        /// Publishes data, runs a helper executable that pastes or only inspects in another
        /// process, and then hands the clipboard back.
        /// </summary>
        internal static void ShellPaste(VirtualClipboard data, string destination, bool inspectOnly = false) {
            Application.OleRequired();
            Directory.CreateDirectory(destination);
            // Writes a marker file into the destination before the helper runs.
            File.WriteAllText(Path.Combine(destination, ".mb-clipboard-test"), "Synthetic test folder");
            // Saves the current clipboard object so it can be restored afterwards.
            IDataObject previous; Marshal.ThrowExceptionForHR(OleGetClipboard(out previous));
            try {
                data.Publish();
                string executable = Path.Combine(Application.StartupPath, "clipboard-shell-test.exe");
                ProcessStartInfo start = new ProcessStartInfo(executable, (inspectOnly ? "inspect" : "paste") + " \"" + destination + "\"") { UseShellExecute = false, CreateNoWindow = true };
                using (Process process = Process.Start(start)) {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                    while (!process.HasExited && DateTime.UtcNow < deadline) VirtualClipboard.PumpMessages();
                    if (!process.HasExited) { process.Kill(); throw new IOException("Separate-process Shell test timed out."); }
                    if (process.ExitCode != 0) throw new IOException("Separate-process Shell test failed. See SHELL-ERROR.txt.");
                }
            } finally {
                // Restores the earlier clipboard only while ours is still current, which leaves
                // any newer copy in place.
                if (data.IsCurrent) OleSetClipboard(previous);
                if (previous != null) Marshal.ReleaseComObject(previous);
            }
        }

        /// <summary>
        /// Reads the descriptor through the normal GetData path and traces each enumerated format
        /// without requesting any contents.
        /// </summary>
        internal static void Inspect(VirtualClipboard data) {
            FORMATETC descriptor = new FORMATETC { cfFormat = VirtualClipboard.Descriptor, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL };
            if (data.QueryGetData(ref descriptor) != 0) throw new Exception("Missing virtual file list");
            STGMEDIUM medium; data.GetData(ref descriptor, out medium); ReleaseStgMedium(ref medium);
            IEnumFORMATETC formats = data.EnumFormatEtc(DATADIR.DATADIR_GET);
            FORMATETC[] one = new FORMATETC[1];
            while (formats.Next(1, one, null) == 0)
                if (data.Trace != null) data.Trace("Enumerated " + DataFormats.GetFormat((ushort)one[0].cfFormat).Name + " " + one[0].tymed + " " + one[0].dwAspect);
        }
        /// <summary>
        /// Builds a fixture tree, runs the checks and returns how many passed.
        /// </summary>
        public static int Run(string output) {
            int count = 0; List<string> lines = new List<string>();
            // Throws on a failed check, so Run stops at the first failure and count covers only
            // earlier passes.
            Action<bool, string> pass = delegate(bool ok, string name) {
                if (!ok) throw new Exception(name); count++; lines.Add("PASS: " + name);
            };

            // A fresh GUID-named root keeps each run's fixtures apart.
            string root = Path.Combine(Path.GetFullPath(output), "virtual-fixtures-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string folder = Path.Combine(root, "Folder");
            Directory.CreateDirectory(Path.Combine(folder, "Empty"));
            Directory.CreateDirectory(Path.Combine(folder, "Nested"));
            // 60000 bytes cycle through 0 to 250. Because 251 is prime, the pattern does not line
            // up with power-of-two block sizes.
            byte[] bytes = Enumerable.Range(0, 60000).Select(i => (byte)(i % 251)).ToArray();
            File.WriteAllBytes(Path.Combine(folder, "Nested", "data.bin"), bytes);
            File.WriteAllText(Path.Combine(folder, "café.txt"), "Hello λ");
            string emptyFile = Path.Combine(root, "Empty.txt");
            File.WriteAllBytes(emptyFile, new byte[0]);

            string[] sources = { folder, emptyFile };
            VirtualEntry[] entries = VirtualSelection.Describe(sources);

            int fetched = 0; bool allowed = true;
            // Declared null first so the permission delegate can capture the variable and read
            // IsCurrent later.
            VirtualClipboard data = null; data = new VirtualClipboard(entries,
                async delegate { fetched++; await Task.Delay(30); return sources; },
                delegate { return allowed && data.IsCurrent; });
            data.Trace = delegate(string line) { File.AppendAllText(Path.Combine(output, "VIRTUAL-SHELL-TRACE.txt"), line + Environment.NewLine); };

            Inspect(data);
            pass(fetched == 0, "Inspecting formats and file descriptors reads no file contents and starts no transfer");
            // With the entries described here, the length must be 4 plus 592 bytes for each entry.
            pass(data.Descriptors().Length == 4 + 592 * entries.Length, "Windows file descriptor layout includes exact Unicode names and sizes");
            ShellPaste(data, Path.Combine(root, "inspect-only"), true);
            pass(fetched == 0, "Separate-process Shell inspection reads descriptors without transferring file contents");

            string first = Path.Combine(root, "native-shell-paste");
            ShellPaste(data, first, false);
            pass(fetched == 1 && File.ReadAllBytes(Path.Combine(first, "Folder", "Nested", "data.bin")).SequenceEqual(bytes), "Separate-process Windows Shell Paste materialises the selection once and copies exact file bytes");
            pass(Directory.Exists(Path.Combine(first, "Folder", "Empty")) && File.ReadAllText(Path.Combine(first, "Folder", "café.txt")) == "Hello λ" && new FileInfo(Path.Combine(first, "Empty.txt")).Length == 0, "Native Shell Paste preserves folders, empty items and Unicode names");
            ShellPaste(data, Path.Combine(root, "repeat-paste"), false);
            // fetched stays 1 because Materialize returns the cached paths.
            pass(fetched == 1, "Repeated Paste reuses downloaded contents instead of transferring them again");

            // Each name must make Validate throw IOException.
            foreach (string unsafeName in new [] { "..\\escape", "C:\\absolute", "bad:stream", "CON.txt", "dir\\child" }) {
                bool refused = false;
                try { VirtualSelection.Validate(new[] { new VirtualEntry { name = unsafeName, size = 1 } }); } catch (IOException) { refused = true; }
                pass(refused, "Unsafe metadata refused: " + unsafeName);
            }

            // Turning permission off makes Materialize's first check throw, even though paths are
            // already cached.
            allowed = false;
            bool revoked = false;
            try {
                FORMATETC got = new FORMATETC { cfFormat = VirtualClipboard.Contents, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = Array.FindIndex(entries, e => !e.directory), tymed = TYMED.TYMED_ISTREAM };
                STGMEDIUM medium; data.GetData(ref got, out medium); ReleaseStgMedium(ref medium);
            } catch (IOException) { revoked = true; }
            pass(revoked, "Revocation prevents extracting even previously staged file streams");

            bool cancelled = false;
            // The fetch sets cancelled when it finishes, which turns permission off. Materialize
            // then throws inside its wait loop or at the check after it.
            VirtualClipboard pendingData = new VirtualClipboard(entries, async delegate { await Task.Delay(20); cancelled = true; return sources; }, delegate { return !cancelled; });
            bool rejectedPending = false;
            try {
                FORMATETC pendingQuery = new FORMATETC { cfFormat = VirtualClipboard.Contents, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = Array.FindIndex(entries, e => !e.directory), tymed = TYMED.TYMED_ISTREAM };
                STGMEDIUM pendingMedium; pendingData.GetData(ref pendingQuery, out pendingMedium); ReleaseStgMedium(ref pendingMedium);
            } catch (IOException) { rejectedPending = true; }
            pass(cancelled && rejectedPending, "Revocation while download is pending prevents returning any file stream");

            // The deferred workflow checks use the same pass delegate, so their results are
            // counted in the same list.
            RemoteForm.TestDeferredWorkflows(root, sources, pass);
            // Reached only when every check passed, because pass throws otherwise.
            File.WriteAllLines(Path.Combine(output, "VIRTUAL-CLIPBOARD-CHECKS.txt"), lines);
            return count;
        }
    }
}
