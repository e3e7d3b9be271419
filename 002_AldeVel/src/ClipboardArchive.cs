/*
 * Packs copied files and folders into a stored (uncompressed) zip inside a new GUID-named cache
 * folder, unpacks such zips into a fresh "content" staging folder, and deletes those cache folders
 * again. Packing and unpacking share the same name rules and an 8 GB, 10,000-entry ceiling, and
 * both reject links. The rest of the file holds small pieces around that flow: request and
 * destination matching rules, mutable per-transfer state, a Windows clipboard adapter, a
 * sequence-number watcher that decides when a clipboard change should be reported, text size
 * validation, and a self-test for text clipboard handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace AldeVel {
  public static class ClipboardArchive {
    /// <summary>
    /// Total file bytes allowed in one archive; both directions compare as size &gt; MaxBytes -
    /// total so the running sum cannot overflow.
    /// </summary>
    public const long MaxBytes = 8L*1024*1024*1024;
    /// <summary>
    /// Counts every file and folder, nested ones included, in Pack; Unpack applies it to the zip's
    /// entry count.
    /// </summary>
    public const int MaxEntries = 10000;
    public static string CacheRoot { get { return Path.Combine(Engine.Root, "clipboard-files"); } }
    /// <summary>
    /// Returns root\&lt;32 hex digits&gt;, which is the only shape Remove accepts; Engine.Protect
    /// is applied to both the root and the new path.
    /// </summary>
    public static string NewFolder(string root = null) {
      root = root ?? CacheRoot; Engine.Protect(root);
      string folder = Path.Combine(root, Guid.NewGuid().ToString("N")); Engine.Protect(folder); return folder;
    }
    // Names must also be valid on a Windows PC, whatever the local system allows.
    static readonly char[] WindowsInvalid = "<>:\"/\\|?*".ToCharArray();
    /// <summary>
    /// Validates by throwing and returns nothing. Rejects blank and dot names, names ending in a
    /// space or dot (for example "a."), and characters invalid locally or on Windows.
    /// </summary>
    internal static void NormalName(string name) {
      if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." ||
          name.TrimEnd(' ', '.') != name || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(WindowsInvalid) >= 0)
        throw new IOException("Unsupported file or folder name.");
      // The stem is the text before the first dot, so "con.txt" and "Aux.tar.gz" are reserved too.
      string stem = name.Split('.')[0].ToUpperInvariant();
      // Only digits 1 to 9 count, so COM1 and LPT9 throw while COM0 and COM10 pass.
      if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || stem == "CONIN$" ||
          stem == "CONOUT$" || stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] >= '1' && stem[3] <= '9')
        throw new IOException("Reserved file or folder name.");
    }
    /// <summary>
    /// Accepts only rooted local paths up to 240 characters. The "\\" check rejects shares, and any
    /// colon after the drive colon (as in "C:\a.txt:s") is rejected.
    /// </summary>
    internal static string Source(string path) {
      if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || path.StartsWith(@"\\") ||
          path.Length > 240 || path.IndexOf(':', 2) >= 0)
        throw new IOException("Copy files from a normal local drive; network shares and long paths are not supported yet.");
      // TrimEnd lets a folder path such as "C:\Docs\" be checked by its name "Docs".
      path = Path.GetFullPath(path); NormalName(Path.GetFileName(path.TrimEnd('\\')));
      // Walks from the item up through each parent until GetDirectoryName returns null at the
      // root. The whole chain is checked, and GetAttributes throws for a missing path.
      for (string item = path; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
        if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
          throw new IOException("Linked folders and online-only files cannot be copied. Download the file locally first.");
      return path;
    }
    /// <summary>
    /// Writes "Clipboard files.zip" into folder and returns its path. CreateNew makes an existing
    /// archive fail rather than be overwritten.
    /// </summary>
    public static string Pack(string[] paths, string folder, CancellationToken cancel) {
      if (paths == null || paths.Length == 0 || paths.Length > MaxEntries) throw new IOException("Choose files or folders to copy.");
      string archive = Path.Combine(folder, "Clipboard files.zip"); long total = 0; int entries = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      using (FileStream stream = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create)) {
        // Assigned null first so the anonymous method can call itself for folder children.
        Action<string,string> add = null;
        add = delegate(string source, string name) {
          // Nested items are checked by Source again, so a link inside a copied folder is rejected
          // as well.
          cancel.ThrowIfCancellationRequested(); source = Source(source); NormalName(Path.GetFileName(source));
          // Counts this item before descending, so a folder with 10,000 files already exceeds the
          // limit.
          if (++entries > MaxEntries) throw new IOException("Copy at most 10,000 files and folders at a time.");
          if (Directory.Exists(source)) {
            // A trailing "/" marks a folder entry; it keeps empty folders, and Unpack detects
            // folders by it.
            zip.CreateEntry(name + "/");
            foreach (string child in Directory.EnumerateFileSystemEntries(source)) add(child, name + "/" + Path.GetFileName(child));
          } else {
            using (FileStream file = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) {
              // Uses the length at open time. For example, with 7 GB already added, a 2 GB file
              // exceeds the 1 GB left.
              if (file.Length > MaxBytes - total) throw new IOException("Clipboard copies are limited to 8 GB. Use Send file for larger files.");
              total += file.Length;
              using (Stream output = zip.CreateEntry(name, CompressionLevel.NoCompression).Open()) {
                byte[] buffer = new byte[256 * 1024]; int count;
                // Cancellation is checked per 256 KB chunk; an exception leaves the partly written
                // zip in folder.
                while ((count = file.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); output.Write(buffer, 0, count); }
              }
            }
          }
        };
        // Top-level names must be unique ignoring case, because each becomes a root of the
        // archive.
        foreach (string path in paths) { string source = Source(path), name = Path.GetFileName(source.TrimEnd('\\')); if (!names.Add(name)) throw new IOException("Two copied items have the same name. Copy them separately."); add(source, name); }
      }
      return archive;
    }
    /// <summary>
    /// Extracts into folder\content, which must not exist yet. Returns the full paths of the
    /// distinct top-level items in first-seen archive order.
    /// </summary>
    public static string[] Unpack(string archive, string folder, CancellationToken cancel) {
      string root = Path.Combine(folder, "content"); if (Directory.Exists(root) || File.Exists(root)) throw new IOException("Clipboard staging folder is already in use.");
      // The trailing separator makes the containment test reject a sibling such as "content2".
      Directory.CreateDirectory(root); string basePath = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
      // Entry names are de-duplicated ignoring case, matching Windows file names.
      var top = new List<string>(); var tops = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
      using (FileStream stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read))
      using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read)) {
        if (zip.Entries.Count == 0 || zip.Entries.Count > MaxEntries) throw new IOException("Invalid clipboard archive size.");
        foreach (var entry in zip.Entries) {
          cancel.ThrowIfCancellationRequested(); string name = entry.FullName; bool directory = name.EndsWith("/", StringComparison.Ordinal);
          // After the slash is removed, a folder "Docs/" and a file "Docs" collide in the paths
          // set.
          if (directory) name = name.Substring(0, name.Length - 1);
          // With backslashes rejected, "/" is the only separator. NormalName then rejects "..",
          // "." and the empty parts that "a//b" or a leading "/" produce.
          if (name.Contains(@"\") || name.Length > 240 || !paths.Add(name)) throw new IOException("Invalid or duplicate archive path.");
          string[] parts = name.Split('/'); foreach (string part in parts) NormalName(part);
          // 0x400 is the DOS reparse-point attribute. The high 16 bits carry a Unix mode in which
          // file type 0xA000 is a symbolic link.
          if ((entry.ExternalAttributes & 0x400) != 0 || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new IOException("Linked archive entries are not allowed.");
          string destination = Path.GetFullPath(Path.Combine(root, string.Join(Path.DirectorySeparatorChar.ToString(), parts)));
          // The full destination is checked again after GetFullPath, and kept within 240
          // characters.
          if (!destination.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) || destination.Length > 240) throw new IOException("Clipboard file path is too long or invalid.");
          // A top-level path is recorded even when only nested entries mention it.
          if (tops.Add(parts[0])) top.Add(Path.Combine(root, parts[0]));
          if (directory) { if (entry.Length != 0) throw new IOException("Invalid directory entry."); Directory.CreateDirectory(destination); continue; }
          // The declared size is checked first; the actual bytes are checked again below, because
          // the declared size comes from the archive itself.
          if (entry.Length < 0 || entry.Length > MaxBytes - total) throw new IOException("Clipboard contents exceed the 8 GB limit.");
          Directory.CreateDirectory(Path.GetDirectoryName(destination)); long wrote = 0;
          using (Stream input = entry.Open())
          using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            byte[] buffer = new byte[256 * 1024]; int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
              // Stops as soon as data passes the declared size. For example, 200 bytes read for an
              // entry declared as 100 throws at once.
              cancel.ThrowIfCancellationRequested(); if (count > entry.Length - wrote || count > MaxBytes - total) throw new IOException("Archive length does not match its contents.");
              output.Write(buffer, 0, count); wrote += count; total += count;
            }
          }
          // Catches entries whose data ends before the declared length.
          if (wrote != entry.Length) throw new IOException("Clipboard file was truncated.");
        }
      }
      return top.ToArray();
    }
    /// <summary>
    /// Deletes folder recursively, but only when it is a direct child of root and its name is a
    /// GUID in "N" form, as NewFolder makes.
    /// </summary>
    public static void Remove(string folder, string root = null) {
      string slash = Path.DirectorySeparatorChar.ToString();
      // Both paths are normalized so the comparison works whether or not the caller passed a
      // trailing separator.
      root = Path.GetFullPath(root ?? CacheRoot).TrimEnd(Path.DirectorySeparatorChar) + slash; folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
      Guid ignored; if (!folder.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetDirectoryName(folder) + slash, root, StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(Path.GetFileName(folder), "N", out ignored)) throw new IOException("Refusing to remove a path outside the clipboard cache.");
      // A folder that is already gone is not an error.
      if (!Directory.Exists(folder)) return;
      Action<string> remove = null;
      // A reparse-point directory is deleted as a link, without entering it, so its target is left
      // alone. Regular files are set to Normal first so read-only ones can be deleted; each
      // directory is deleted non-recursively once it is empty.
      remove = delegate(string dir) { if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) { Directory.Delete(dir); return; } foreach (string file in Directory.EnumerateFiles(dir)) { if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); } foreach (string child in Directory.EnumerateDirectories(dir)) remove(child); Directory.Delete(dir); };
      remove(folder);
    }
    /// <summary>
    /// Removes cache folders last written more than a day ago unless a path in clipboardFiles lies
    /// inside them. Errors are swallowed per folder, so one failure does not stop the rest.
    /// </summary>
    public static void CleanOld(string[] clipboardFiles) {
      if (!Directory.Exists(CacheRoot)) return;
      foreach (string dir in Directory.EnumerateDirectories(CacheRoot)) {
        try {
          // For example, a folder written 23 hours ago is kept until a later run.
          if (Directory.GetLastWriteTimeUtc(dir) > DateTime.UtcNow.AddDays(-1)) continue;
          bool used = false;
          // GetFullPath throws on a malformed entry, and the catch then skips this folder for this
          // run.
          foreach (string file in clipboardFiles ?? new string[0]) if (Path.GetFullPath(file).StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) used = true;
          if (!used) Remove(dir, null);
        } catch {}
      }
    }
  }
  public static class ClipboardRules {
    /// <summary>
    /// Only these two exact, case-sensitive strings count as terminal.
    /// </summary>
    public static bool Terminal(string state) { return state == "Completed" || state == "Failed"; }
    /// <summary>
    /// The id, the kind and the peer must all match; a null on either side gives false.
    /// </summary>
    public static bool Matches(ClipboardRequest request, FileTransfer file) { return request != null && file != null && request.id == file.clipboardId && request.kind == file.clipboardKind && request.peerId == file.peerId; }
    /// <summary>
    /// A zero handle never matches. Any change of focus, window title or clipboard sequence since
    /// recording also fails the match.
    /// </summary>
    public static bool SameDestination(IntPtr window, string title, uint sequence, IntPtr currentWindow, string currentTitle, uint currentSequence) { return window != IntPtr.Zero && window == currentWindow && title == currentTitle && sequence == currentSequence; }
    // Seconds a copy of these items may take: at least a minute, plus one second per MB.
    public static long DurationCeiling(string[] paths) { long bytes = 0; foreach (VirtualEntry e in VirtualSelection.Describe(paths)) bytes += e.size; return 60 + bytes / (1024 * 1024); }
    /// <summary>
    /// The events run release, then Ctrl down (Windows virtual key 17), key down, key up and Ctrl
    /// up; events without down=true are key releases.
    /// </summary>
    public static InputEvent[] Shortcut(int key) { return new[] { new InputEvent{kind="release"}, new InputEvent{kind="key",key=17,down=true}, new InputEvent{kind="key",key=key,down=true}, new InputEvent{kind="key",key=key}, new InputEvent{kind="key",key=17} }; }
  }
  /// <summary>
  /// Mutable state for one clipboard transfer. Cancel and Completion are created once per instance
  /// and cannot be replaced.
  /// </summary>
  internal sealed class ClipboardWork {
    public ClipboardRequest Request;
    public bool Host, Ended, Working, Accepted, Unpacking, Keep, Deferred;
    public string Folder, FileId, Archive;
    public readonly CancellationTokenSource Cancel = new System.Threading.CancellationTokenSource();
    public readonly TaskCompletionSource<bool> Completion = new TaskCompletionSource<bool>();
    public uint Sequence;
    public IntPtr Window;
    public string Title;
  }
  /// <summary>
  /// Forwards the clipboard interface to ClipboardNative, and to the WinForms Clipboard for Clear.
  /// </summary>
  internal sealed class WindowsFileClipboard : IFileClipboard {
    public uint Sequence { get { return ClipboardNative.GetClipboardSequenceNumber(); } }
    public IntPtr Window { get { return ClipboardNative.GetForegroundWindow(); } }
    public string Title(IntPtr window) { return ClipboardNative.WindowTitle(window); }
    public string[] Files() { return ClipboardNative.Files(); }
    public bool Received() { return ClipboardNative.Received(); }
    public string Text() { return ClipboardNative.Text(); }
    public void SetText(string text) { ClipboardNative.SetText(text); }
    public void SetFiles(string[] paths) { ClipboardNative.SetFiles(paths); }
    public uint MarkPending(string id) { return ClipboardNative.MarkPending(id); }
    public bool IsPending(string id, uint sequence) { return ClipboardNative.IsPending(id, sequence); }
    public void Clear() { Clipboard.Clear(); }
    /// <summary>
    /// Unpacks next to the archive, into its folder's "content", with no cancellation.
    /// </summary>
    public string[] Prepare(string archive) { return ClipboardArchive.Unpack(archive, Path.GetDirectoryName(archive), CancellationToken.None); }
    /// <summary>
    /// Ignores id; true only while the sequence is unchanged and the clipboard carries the received
    /// marker.
    /// </summary>
    public bool IsAccepted(string id, uint sequence) { return Sequence == sequence && Received(); }
    internal sealed class FilePath { public string path; public byte[] bytes; }
    /// <summary>
    /// Shared by all instances. seenAt starts at type initialization, so contents already present
    /// then report that time.
    /// </summary>
    static uint seenSequence; static DateTime seenAt = DateTime.UtcNow;
    /// <summary>
    /// The timestamp moves only when the sequence number differs from the last one seen.
    /// </summary>
    static void ObserveSequence() { uint sequence = ClipboardNative.GetClipboardSequenceNumber(); if (sequence != seenSequence) { seenSequence = sequence; seenAt = DateTime.UtcNow; } }
    // The single file or folder on the clipboard, or null.
    public static FilePath TryGetPath(out bool directory) {
      // Observing here keeps CopiedAtOrAfter current when callers only poll this method.
      directory = false; ObserveSequence();
      string[] files = ClipboardNative.Files(); if (files == null || files.Length != 1) return null;
      // bytes is the UTF-16LE encoding of the path, with no terminator.
      directory = Directory.Exists(files[0]); return new FilePath { path = files[0], bytes = Encoding.Unicode.GetBytes(files[0]) };
    }
    // The clipboard's current contents were copied at or after this time.
    public static DateTime CopiedAtOrAfter { get { ObserveSequence(); return seenAt; } }
  }
  /// <summary>
  /// Decides whether the clipboard changed within an epoch token; each new sequence value is
  /// reported at most once.
  /// </summary>
  internal sealed class ClipboardWatch {
    private string epoch;
    private uint sequence;
    private bool ignored;
    /// <summary>
    /// Any new epoch or sequence clears the ignore flag.
    /// </summary>
    public void Reset(string token, uint value) { if (epoch != token || sequence != value) ignored = false; epoch = token; sequence = value; }
    public void IgnoreCurrent() { ignored = true; }
    /// <summary>
    /// Makes the next Changed call with the same value see a difference. Unchecked arithmetic wraps
    /// 0 to uint.MaxValue, which still differs.
    /// </summary>
    public void Retry() { sequence--; }
    /// <summary>
    /// Example with epoch "e" and stored 5: value 6, not received, returns true and stores 6;
    /// calling again with 6 returns false. When busy, it returns false without storing, so the
    /// change still shows later. Received content updates the sequence but returns false, so it is
    /// not echoed back.
    /// </summary>
    public bool Changed(string token, uint value, bool received, bool busy, bool force = false) {
      if (string.IsNullOrEmpty(token)) { Reset(null, value); return false; }
      if (epoch != token) { Reset(token, value); return force && !received && !busy; }
      if (busy) return false;
      if (ignored && sequence == value) return false;
      if (sequence != value) ignored = false;
      bool changed = force || sequence != value; sequence = value; return changed && !received;
    }
  }
  public sealed class TextClipboardPacket { public bool notice { get; set; } public string id { get; set; } public string text { get; set; } public bool host { get; set; } public string session { get; set; } public string epoch { get; set; } public string peerId { get; set; } }
  public sealed class TextClipboardResult { public string id { get; set; } public bool done { get; set; } public string error { get; set; } }
  public static class TextClipboardRules {
    /// <summary>
    /// The throwing UTF-8 encoder turns lone surrogates into an exception, which is reported as
    /// invalid characters. The limit is on bytes: 65536 'x' pass, and "世界" alone costs 6 bytes.
    /// </summary>
    public static void Validate(string text) {
      if (string.IsNullOrEmpty(text) || text.IndexOf('\0') >= 0) throw new IOException("Copy some plain text first.");
      try {
        if (new UTF8Encoding(false, true).GetByteCount(text) > 65536)
          throw new IOException("Copy up to 64 KB of text at a time.");
      } catch (EncoderFallbackException) { throw new IOException("The copied text contains invalid characters."); }
    }
  }
  /// <summary>
  /// Test double that serializes each command and reads it back as a dictionary, so anonymous
  /// command objects can be read by key; unknown commands throw.
  /// </summary>
  internal sealed class TextTestCommands : IClipboardCommands {
    public TextClipboardPacket Packet;
    public string Ack;
    public Action PollAction;
    public int Sends;
    public string SentText;
    public string SentID;
    public Task<T> Call<T>(object command) {
      var values = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(new JavaScriptSerializer().Serialize(command));
      string action = (string)values["command"];
      if (action == "clipboard-text-poll") { if (PollAction != null) PollAction(); return Task.FromResult((T)(object)Packet); }
      // Clears Packet, so the next poll returns null.
      if (action == "clipboard-text-ack") { Ack = (string)values["reason"]; Packet = null; return Task.FromResult(default(T)); }
      if (action == "clipboard-text-send") { Sends++; SentText = (string)values["text"]; SentID = (string)values["clipboardId"]; return Task.FromResult(default(T)); }
      // Always reports the most recently sent id as done.
      if (action == "clipboard-text-result") return Task.FromResult((T)(object)new TextClipboardResult { id = SentID, done = true });
      throw new Exception("Unexpected text command");
    }
  }
  public static class TextClipboardTests {
    /// <summary>
    /// The first failed check throws, so the PASS lines are written only when every check passes;
    /// returns the number of checks.
    /// </summary>
    public static int Run(string output) {
      int count = 0; var lines = new List<string>();
      Action<bool,string> check = delegate(bool ok,string name) { if (!ok) throw new Exception(name); count++; lines.Add("PASS: "+name); };
      foreach (string sample in new[] { "https://sample.example/?a=1&b=two#part", "世界 😀\r\nSecond line", new string('x', 65536) }) {
        TextClipboardRules.Validate(sample); DataObject data = ClipboardNative.TextData(sample);
        check((string)data.GetData(DataFormats.UnicodeText) == sample && data.GetDataPresent("AldeVel.ReceivedFiles.v1"), "Unicode text and no-echo marker preserved in Windows clipboard data");
      }
      // Covers empty text, an embedded NUL, one byte over the limit and a lone high surrogate.
      foreach (string invalid in new[] { "", "a\0b", new string('x', 65537), "\ud800" }) {
        bool rejected = false; try { TextClipboardRules.Validate(invalid); } catch (IOException) { rejected = true; }
        check(rejected, "Invalid or oversized text rejected");
      }
      RemoteForm.TestTextDelivery(check);
      ViewerWindow.TestTextPaste(check);
      File.WriteAllLines(Path.Combine(output, "TEXT-CLIPBOARD-CHECKS.txt"), lines.ToArray());
      return count;
    }
  }
}
