/*
 * Runs the clipboard self-tests. It builds a temporary fixture tree under the output folder and
 * round-trips it through ClipboardArchive.Pack and Unpack. It then feeds hand-built zip archives
 * that extraction must refuse, and tests cleanup, request/transfer matching and paste-destination
 * rules. Each passing check counts and adds a PASS line, the first failure throws and aborts the
 * run, and the finally block still deletes the fixture root. MemoryFileClipboard replaces the
 * system clipboard with a sequence counter, and ClipboardTestNetwork with two
 * ClipboardTestCommands endpoints answers host and viewer commands in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
namespace AldeVel {
	public static class ClipboardTests {
		/// <summary>
		/// Writes an archive with one entry per name, so each name reaches Unpack exactly as
		/// written; names ending in "/" become directory entries with no data, and every other
		/// entry gets a single byte.
		/// </summary>
		private static void Zip(string path, params string[] names) {
			using (FileStream stream = File.Create(path)) using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create)) {
				foreach (string name in names) {
					ZipArchiveEntry entry = archive.CreateEntry(name);
					if (!name.EndsWith("/")) using (Stream data = entry.Open()) data.WriteByte(42);
				}
			}
		}
		/// <summary>
		/// Returns the number of passed checks; output must be an existing directory, since both
		/// the fixture root and the summary file are placed in it.
		/// </summary>
		public static int Run(string output) {
			int checks = 0;
			List<string> lines = new List<string>();
			// A failed check throws with the check's name as the message, so no later check runs
			// and no summary file is written.
			Action<bool, string> check = delegate(bool ok, string name) { if (!ok) throw new Exception(name); checks++; lines.Add("PASS: " + name); };
			// The "N" format gives 32 hex digits without dashes, so every run gets its own fixture
			// folder.
			string root = Path.Combine(Path.GetFullPath(output), "clipboard-fixtures-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(root);
			// Passes only if the action throws IOException, InvalidDataException or
			// OperationCanceledException; a normal return fails the check, and any other exception
			// type escapes and aborts the run.
			Action<Action, string> rejects = delegate(Action action, string name) {
				bool refused = false;
				try { action(); }
				catch (IOException) { refused = true; }
				catch (InvalidDataException) { refused = true; }
				catch (OperationCanceledException) { refused = true; }
				check(refused, name);
			};
			try {
				string source = Path.Combine(root, "Folder"), nested = Path.Combine(source, "Nested");
				Directory.CreateDirectory(nested);
				Directory.CreateDirectory(Path.Combine(source, "Empty"));
				// 600000 bytes cycling through 0..250 make a multi-block binary file whose exact
				// contents are compared after the round trip.
				byte[] data = Enumerable.Range(0, 600000).Select(delegate(int i) { return (byte)(i % 251); }).ToArray();
				File.WriteAllBytes(Path.Combine(nested, "data.bin"), data);
				File.WriteAllText(Path.Combine(source, "café.txt"), "Hello\r\nUnicode λ");
				string emptyFile = Path.Combine(root, "Empty.txt");
				File.WriteAllBytes(emptyFile, new byte[0]);
				RemoteForm.TestHostClipboardCopy(emptyFile, check);
				// Two distinct new folders under root: Pack writes the archive into folder and
				// Unpack extracts into destination.
				string folder = ClipboardArchive.NewFolder(root), destination = ClipboardArchive.NewFolder(root);
				string archive = ClipboardArchive.Pack(new[] { source, emptyFile }, folder, CancellationToken.None);
				// The checks below index roots by position: roots[0] must be the Folder tree and
				// roots[1] the empty file, so Unpack must keep the order given to Pack.
				string[] roots = ClipboardArchive.Unpack(archive, destination, CancellationToken.None);
				check(roots.Length == 2 && File.ReadAllBytes(Path.Combine(roots[0], "Nested", "data.bin")).SequenceEqual(data), "Folder and second root item round-trip with exact binary contents");
				check(Directory.Exists(Path.Combine(roots[0], "Empty")) && File.ReadAllText(Path.Combine(roots[0], "café.txt")) == "Hello\r\nUnicode λ" && new FileInfo(roots[1]).Length == 0, "Empty folder, empty file and Unicode names survive");
				// Collision guards must refuse to disturb an existing destination.
				rejects(delegate { ClipboardArchive.Unpack(archive, destination, CancellationToken.None); }, "Existing destination staging tree is never reused or overwritten");
				// Passing the same source twice gives two roots with the same name, "Folder".
				rejects(delegate { ClipboardArchive.Pack(new[] { source, source }, ClipboardArchive.NewFolder(root), CancellationToken.None); }, "Duplicate root names rejected");
				// The token is created already cancelled, so the very first cancellation check
				// must stop the work.
				rejects(delegate { ClipboardArchive.Pack(new[] { source }, ClipboardArchive.NewFolder(root), new CancellationToken(true)); }, "Cancelled packing stops before reading contents");
				rejects(delegate { ClipboardArchive.Unpack(archive, ClipboardArchive.NewFolder(root), new CancellationToken(true)); }, "Cancelled extraction stops");
				// The share path need not exist; any of the three accepted exception types passes
				// the check.
				rejects(delegate { ClipboardArchive.Pack(new[] { @"\\server\share\file" }, ClipboardArchive.NewFolder(root), CancellationToken.None); }, "Network share paths rejected");
				// Each name gets its own archive so one refusal cannot hide another; the set
				// covers parent traversal, rooted and drive paths, a colon, a reserved device
				// name, a backslash, a trailing dot or space and an empty segment.
				string[] unsafeNames = { "../escape", "/absolute", "C:/absolute", "file:stream", "CON.txt", @"a\b", "a/../escape", "name.", "name ", "a//b" };
				foreach (string unsafeName in unsafeNames) {
					string unsafeArchive = Path.Combine(root, Guid.NewGuid() + ".zip");
					Zip(unsafeArchive, unsafeName);
					rejects(delegate { ClipboardArchive.Unpack(unsafeArchive, ClipboardArchive.NewFolder(root), CancellationToken.None); }, "Unsafe archive entry rejected: " + unsafeName);
				}
				// The two names differ only in case, so they would name one file on a
				// case-insensitive file system.
				string duplicate = Path.Combine(root, "duplicate.zip"); Zip(duplicate, "FILE.txt", "file.txt"); rejects(delegate { ClipboardArchive.Unpack(duplicate, ClipboardArchive.NewFolder(root), CancellationToken.None); }, "Case-insensitive archive collisions rejected");
				// "a" is written as a file, while "a/b" needs "a" to be a directory.
				string conflict = Path.Combine(root, "conflict.zip"); Zip(conflict, "a", "a/b"); rejects(delegate { ClipboardArchive.Unpack(conflict, ClipboardArchive.NewFolder(root), CancellationToken.None); }, "File-directory collision rejected");
				string link = Path.Combine(root, "link.zip");
				// The entry has no data, only the external attributes set below, so Unpack must
				// refuse it on those attributes alone.
				using (FileStream linkStream = File.Create(link))
				using (ZipArchive archiveFile = new ZipArchive(linkStream, ZipArchiveMode.Create)) archiveFile.CreateEntry("link").ExternalAttributes = unchecked((int)0xA1FF0000);
				rejects(delegate { ClipboardArchive.Unpack(link, ClipboardArchive.NewFolder(root), CancellationToken.None); }, "Symbolic-link archive entry rejected");
				string many = Path.Combine(root, "many.zip");
				// The loop runs i from 0 to 10000 inclusive, so the archive holds 10001 empty
				// entries.
				using (FileStream manyStream = File.Create(many))
				using (ZipArchive manyArchive = new ZipArchive(manyStream, ZipArchiveMode.Create)) for (int i = 0; i <= 10000; i++) manyArchive.CreateEntry("item" + i);
				rejects(delegate { ClipboardArchive.Unpack(many, ClipboardArchive.NewFolder(root), CancellationToken.None); }, "Archive entry count bound enforced before extraction");
				// Sparse file: archive creation must refuse it before copying its contents.
				string large = Path.Combine(root, "too-large.bin");
				using (FileStream tooLarge = File.Create(large))
				{
					int returned;
					// If the control call fails, the fixture is abandoned with an IOException; on
					// success SetLength gives 8589934593 bytes (8 GiB plus one) without writing
					// that data.
					if (!DeviceIoControl(tooLarge.SafeFileHandle, 0x000900C4, IntPtr.Zero, 0, IntPtr.Zero, 0, out returned, IntPtr.Zero)) throw new IOException("Could not create sparse test fixture.");
					tooLarge.SetLength(8589934593L);
				}
				rejects(delegate { ClipboardArchive.Pack(new[] { large }, ClipboardArchive.NewFolder(root), CancellationToken.None); }, "Oversize file refused before reading it");
				// Deleted at once so the large file does not stay in root until the finally block.
				File.Delete(large);
				// Remove takes the directory to delete and the cache root; the root itself and the
				// hand-made source folder must both be refused, while a folder from NewFolder is
				// removed.
				rejects(delegate { ClipboardArchive.Remove(root, root); }, "Cleanup cannot remove its own cache root");
				rejects(delegate { ClipboardArchive.Remove(source, root); }, "Cleanup refuses non-generated directories");
				ClipboardArchive.Remove(destination, root);
				check(!Directory.Exists(destination) && Directory.Exists(source), "Cleanup removes only its generated staging directory");
				// Request and transfer agree on id, peer and kind; the next two checks each change
				// one field to show that it is compared.
				ClipboardRequest request = new ClipboardRequest { id = "a", peerId = "peer", kind = "copy" };
				FileTransfer transfer = new FileTransfer { clipboardId = "a", peerId = "peer", clipboardKind = "copy" };
				check(ClipboardRules.Matches(request, transfer), "Clipboard file binds to the exact operation and peer");
				transfer.peerId = "other";
				check(!ClipboardRules.Matches(request, transfer), "Other peer cannot reuse a clipboard operation");
				transfer.peerId = "peer"; transfer.clipboardKind = "paste";
				check(!ClipboardRules.Matches(request, transfer), "Wrong clipboard direction rejected");
				// Handles 10 and 11 are arbitrary; SameDestination compares window, title and
				// clipboard sequence of two moments and must fail if any of the three differs.
				IntPtr window = new IntPtr(10);
				check(ClipboardRules.SameDestination(window, "Folder", 7, window, "Folder", 7), "Unchanged destination can receive paste");
				check(!ClipboardRules.SameDestination(window, "Folder", 7, new IntPtr(11), "Folder", 7) && !ClipboardRules.SameDestination(window, "Folder", 7, window, "Other folder", 7) && !ClipboardRules.SameDestination(window, "Folder", 7, window, "Folder", 8), "Changed window, folder title or clipboard prevents delayed paste");

				ViewerWindow.TestClipboardKeys(check);
				RemoteForm.TestClipboardWorkflows(root, check);
			}
			finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
			// Reached only after every check passed and the fixture root was deleted.
			File.WriteAllText(Path.Combine(output, "CLIPBOARD-CHECKS.txt"), string.Join("\r\n", lines) + "\r\nSynthetic clipboard selections and owned viewer; the user's Windows clipboard was not read or modified.\r\n");
			return checks;
		}
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, IntPtr input, int inputSize, IntPtr output, int outputSize, out int returned, IntPtr overlapped);
	}
	// A deterministic stand-in for the shared Windows clipboard.
	internal sealed class MemoryFileClipboard : IFileClipboard {
		public string[] Paths;
		public string Content;
		public bool Imported;
		private string pending;
		public string Text() { return Content; }
		public void SetText(string text) { Copy(null); Content = text; Imported = true; }
		public uint Sequence { get { return Value; } }
		public IntPtr Window { get { return Foreground; } }
		public string Title(IntPtr window) { return Caption; }
		public string[] Files() { return Paths; }
		public bool Received() { return Imported; }
		/// <summary>
		/// Every write goes through Copy: it replaces the paths, clears the text, the imported flag
		/// and the pending id, and increments Value, so any sequence number taken earlier stops
		/// matching.
		/// </summary>
		public void Copy(string[] paths) { Paths = paths; Content = null; Imported = false; pending = null; Value++; }
		public void SetFiles(string[] paths) { Copy(paths); Imported = true; }
		/// <summary>
		/// Clears the clipboard and returns the new sequence; IsPending stays true only until the
		/// next write, and only for the same id.
		/// </summary>
		public uint MarkPending(string id) { Copy(null); pending = id; return Value; }
		public bool IsPending(string id, uint sequence) { return Value == sequence && pending == id; }
		public void Clear() { Copy(null); }
		/// <summary>
		/// Extracts into the folder that holds the archive itself.
		/// </summary>
		public string[] Prepare(string archive) { return ClipboardArchive.Unpack(archive, Path.GetDirectoryName(archive), CancellationToken.None); }
		/// <summary>
		/// True only if no write happened since sequence was read and the last write came from
		/// SetText or SetFiles.
		/// </summary>
		public bool IsAccepted(string id, uint sequence) { return Value == sequence && Imported; }
		public uint Value = 1;
		public IntPtr Foreground = new IntPtr(123);
		public string Caption = "Destination";
	}
	// An in-process clipboard command handler for the coordinator. It can refuse requests, count cancellations
	// and run a callback after accepting a file.
	internal sealed class ClipboardTestNetwork {
		/// <summary>
		/// Both endpoints share this network, so state set by one endpoint's command is visible to
		/// the other.
		/// </summary>
		public readonly ClipboardTestCommands Host, Viewer;
		public int Cancelled, Accepted;
		public Action OnAccept;
		public ClipboardRequest HostRequest, ViewerRequest;
		public FileTransfer Incoming, Outgoing;
		public ClipboardTestCommands Sender;
		public bool Allowed = true;
		public ClipboardTestNetwork() { Host = new ClipboardTestCommands(this, true); Viewer = new ClipboardTestCommands(this, false); }
		/// <summary>
		/// The host sees only the incoming request and the viewer only the outgoing one, each as a
		/// separate copy.
		/// </summary>
		public Snapshot Snapshot(bool host) { return new Snapshot { clipboard = new ClipboardState { incoming = host ? Clone(HostRequest) : null, outgoing = host ? null : Clone(ViewerRequest) } }; }
		/// <summary>
		/// Round-trips through JavaScriptSerializer so callers get separate objects and cannot
		/// change stored state; null yields default(T).
		/// </summary>
		public static T Clone<T>(T value) { System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer(); return value == null ? default(T) : serializer.Deserialize<T>(serializer.Serialize(value)); }
		/// <summary>
		/// The sending endpoint sees only the outgoing transfer; every other endpoint sees only the
		/// incoming one.
		/// </summary>
		public FileTransfers Files(ClipboardTestCommands endpoint) { return new FileTransfers { incoming = ReferenceEquals(endpoint, Sender) ? null : Clone(Incoming), outgoing = ReferenceEquals(endpoint, Sender) ? Clone(Outgoing) : null }; }
		internal object Dispatch(ClipboardTestCommands endpoint, object command) {
			System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
			// Reading the command back as a dictionary lets any anonymous command type be read by
			// key; the value helper returns "" for a missing key.
			Dictionary<string, object> values = serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(command));
			Func<string, string> value = delegate(string k) { return values.ContainsKey(k) ? Convert.ToString(values[k]) : ""; };
			switch (value("command")) {
			case "clipboard-offer":
				return null;
			case "clipboard-begin":
				// While Allowed is false, begin and check throw IOException, imitating control
				// that has ended.
				if (!Allowed) throw new IOException("Control ended.");
				// The viewer's copy names the host as peer, the host's copy names the viewer;
				// clipboardStage is false when absent.
				ViewerRequest = new ClipboardRequest { id = value("clipboardId"), kind = value("clipboardKind"), epoch = value("epoch"), session = "session", peerId = "host", state = "Waiting", offer = value("clipboardOffer"), stage = values.ContainsKey("clipboardStage") && (bool)values["clipboardStage"] };
				HostRequest = Clone(ViewerRequest); HostRequest.peerId = "viewer";
				return Clone(ViewerRequest);
			case "clipboard-check":
				if (!Allowed) throw new IOException("Control ended.");
				return Clone(endpoint.IsHost ? HostRequest : ViewerRequest);
			case "file-send":
				Sender = endpoint;
				// The size is read from the file at path, so that file must exist when file-send
				// arrives.
				Outgoing = new FileTransfer { id = Guid.NewGuid().ToString("N"), clipboardId = value("clipboardId"), clipboardKind = value("clipboardKind"), peerId = endpoint.IsHost ? "viewer" : "host", direction = "Sending", state = "Waiting", path = value("path"), size = new FileInfo(value("path")).Length };
				Incoming = Clone(Outgoing); Incoming.direction = "Receiving"; Incoming.peerId = endpoint.IsHost ? "host" : "viewer";
				return Files(endpoint);
			case "file-accept":
				Accepted++;
				// File.Copy throws if the target path already exists.
				File.Copy(Outgoing.path, value("path"));
				Incoming.path = value("path"); Outgoing.state = Incoming.state = "Completed";
				if (OnAccept != null) OnAccept();
				return Files(endpoint);
			case "file-cancel":
				Cancelled++;
				return Files(endpoint);
			// Writes to both stored requests, so it needs a prior clipboard-begin; an empty reason
			// gives Completed, any other reason gives Failed with the reason as the error.
			case "clipboard-finish":
				ClipboardRequest host = HostRequest;
				ClipboardRequest viewer = ViewerRequest;
				string state = string.IsNullOrEmpty(value("reason")) ? "Completed" : "Failed";
				host.state = viewer.state = state; host.error = viewer.error = value("reason");
				return null;
			default:
				throw new Exception("Unexpected clipboard test command " + value("command"));
			}
		}
	}
	public sealed partial class RemoteForm {
		/// <summary>
		/// Uses FileTestCommands and an override that allows every piece of work, then expects the
		/// copy to stay open and its request id to be published as the offer.
		/// </summary>
		internal static void TestHostClipboardCopy(string file, Action<bool, string> check) {
			using (var form = new RemoteForm(false)) {
				form.clipboardCommands = new FileTestCommands(); form.clipboardAllowedOverride = work => true;
				var copy = form.BeginClipboard("copy", "host-epoch|true", new[] { file });
				FileTestWait(() => copy.IsCompleted);
				check(!form.clipboardWork.Ended && form.publishedClipboardOffer == form.clipboardWork.Request.id, "Files copied on the host side are offered while no viewer is open");
			}
		}
	}
	// A concrete Host/Viewer stand-in with the coordinator's exact call signature.
	internal sealed class ClipboardTestCommands : IClipboardCommands {
		private readonly ClipboardTestNetwork network;
		public readonly bool IsHost;
		public ClipboardTestCommands(ClipboardTestNetwork network, bool host) { this.network = network; IsHost = host; }
		/// <summary>
		/// Always completes asynchronously after a 2 ms delay; the dispatch result is then cast to
		/// T, so a wrong result type throws InvalidCastException.
		/// </summary>
		public async System.Threading.Tasks.Task<T> Call<T>(object command) { await System.Threading.Tasks.Task.Delay(2); return (T)network.Dispatch(this, command); }
	}
}
