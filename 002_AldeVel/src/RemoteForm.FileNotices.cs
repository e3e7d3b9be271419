/*
 * Carries file-clipboard offers between the two PCs as small JSON notices over the text clipboard
 * channel. Copying describes the local selection, stores it as the pending source for its role and
 * sends an "offer". The receiver publishes a deferred virtual clipboard, and pasting there sends a
 * "pull" back. The source checks that pull against its stored selection and clipboard sequence
 * before starting the real transfer. Cancels, offers and pulls act only when offer ID, epoch and
 * role match, so stale notices leave newer state alone. A separate method updates the
 * session-length option.
 */
using System;
using System.IO.Compression;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AldeVel {
    public sealed partial class RemoteForm : Form {
        async Task SendFileNotice(FileNotice notice, string epoch, bool host) {
            // The override stands in for the helper's relay, which hands the other PC its own role (see TestDeferredWorkflows).
            if (fileNoticeSendOverride != null) { await fileNoticeSendOverride(notice, epoch, !host); return; }
            string text = noticeJson.Serialize(notice);
            // 524288 bytes is 512 KiB of UTF-8 JSON, checked before the send lock is taken.
            if (Encoding.UTF8.GetByteCount(text) > 524288) throw new IOException("Too many file names to copy together. Copy a smaller selection.");
            // The packet is built only so TextClipboardAllowed can say whether this epoch and role
            // may still send; only the host stamps approvedID as the session.
            TextClipboardPacket packet = new TextClipboardPacket(); packet.epoch = epoch; packet.host = host; packet.session = host ? approvedID : null;
            // The semaphore lets one notice at a time send and poll for its result; it is released
            // in finally even when the send throws.
            await textClipboardSend.WaitAsync();
            try {
                if (!TextClipboardAllowed(packet)) throw new IOException("File clipboard control ended.");
                // The helper reports completion separately, so the loop polls every 50 ms for up
                // to 10 s. It ignores results with another ID and rechecks permission on each
                // round; a done reply carrying error text throws.
                string id = NewClipboardID(); await ClipboardCall<object>(new { command = "clipboard-text-send", clipboardId = id, epoch, text, host, notice = true }); DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                while (DateTime.UtcNow < deadline) { if (!TextClipboardAllowed(packet)) throw new IOException("File clipboard control ended."); TextClipboardResult reply = await ClipboardCall<TextClipboardResult>(new { command = "clipboard-text-result" }); if (reply != null && reply.id == id && reply.done) { if (!string.IsNullOrEmpty(reply.error)) throw new IOException("Update AldeVel on both PCs, then copy again. " + reply.error); return; } await Task.Delay(50); }
                throw new IOException("File clipboard did not respond. Update both PCs and copy again.");
            } finally { textClipboardSend.Release(); }
        }
        async Task SendFilesFromClipboard(string[] paths, string epoch, bool host, string offerID) {
            // The sequence is read before the slow describe so that a clipboard change meanwhile
            // is caught at the check below.
            uint sequence = fileClipboard.Sequence;
            // Clearing the old source first means a pull arriving during preparation finds nothing
            // and fails instead of using stale paths.
            if (host) hostFileSource = null; else viewerFileSource = null;
            VirtualEntry[] entries;
            // The not-found exceptions derive from IOException, so they are caught first; each
            // case becomes a ClipboardSelectionException with its own message.
            try { entries = await Task.Run(() => VirtualSelection.Describe(paths)); }
            catch (FileNotFoundException) { throw new ClipboardSelectionException("A copied file no longer exists. Copy the files again."); }
            catch (DirectoryNotFoundException) { throw new ClipboardSelectionException("A copied folder no longer exists. Copy the files again."); }
            catch (UnauthorizedAccessException) { throw new ClipboardSelectionException("A copied file or folder cannot be accessed. Choose accessible files and copy again."); }
            catch (IOException) { throw new ClipboardSelectionException("The copied selection is unavailable or unsupported. Choose local files and copy again."); }
            if (sequence != fileClipboard.Sequence) throw new IOException("Clipboard changed while preparing the file list.");
            DeferredSource source = new DeferredSource();
            source.Notice = new FileNotice { action = "offer", offer = offerID ?? NewClipboardID(), entries = entries };
            // The paths are cloned so that a later change to the caller's array cannot alter what
            // a pull re-describes.
            source.Paths = (string[])paths.Clone();
            source.Epoch = epoch;
            source.Host = host;
            source.Sequence = sequence;
            // The source is stored before the offer is sent, so a pull that answers quickly can
            // already find it.
            if (host) hostFileSource = source; else viewerFileSource = source;
            await SendFileNotice(source.Notice, epoch, host);
            ClipboardMessage("Files copied. Transfer starts when you paste on the other PC.");
        }
        async Task ReceiveFileNotice(TextClipboardPacket packet) {
            FileNotice notice = noticeJson.Deserialize<FileNotice>(packet.text);
            // An offer ID must be exactly 48 characters of lowercase hex; for example, an ID
            // containing 'A' or of length 47 is rejected.
            if (notice == null || string.IsNullOrEmpty(notice.offer) || notice.offer.Length != 48) throw new IOException("Invalid file clipboard offer.");
            foreach (char ch in notice.offer) if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f')) throw new IOException("Invalid file clipboard offer.");
            if (notice.action == "drag-start" || notice.action == "drag-request" || notice.action == "pull-start" || notice.action == "drag-end") { ReceiveDragRequest(notice, packet); return; }
            if (notice.action == "cancel") {
                // A cancel clears the source or destination only when offer, epoch and role all
                // match.
                DeferredSource cancelled = packet.host ? hostFileSource : viewerFileSource;
                if (cancelled != null && cancelled.Notice.offer == notice.offer && cancelled.Epoch == packet.epoch && cancelled.Host == packet.host) { if (packet.host) hostFileSource = null; else viewerFileSource = null; }
                DeferredDestination destination = deferredDestination;
                if (destination != null && destination.Notice.offer == notice.offer && destination.Scope.epoch == packet.epoch && destination.Scope.host == packet.host) { ClearDeferredClipboard(); ClipboardMessage("File clipboard was ended by the other person."); }
                return;
            }
            if (notice.action == "offer") {
                VirtualSelection.Validate(notice.entries);
                // Downloading is set by FetchDeferredFiles, so a new offer during an active paste
                // is refused rather than replacing it.
                if (deferredDestination != null && deferredDestination.Downloading) throw new IOException("Finish the current paste first.");
                DeferredDestination destination = new DeferredDestination { Notice = notice, Scope = packet };
                // Files are fetched lazily: pasting calls FetchDeferredFiles, and DeferredAllowed
                // reports whether this destination is still current.
                destination.Data = new VirtualClipboard(notice.entries, () => FetchDeferredFiles(destination), () => DeferredAllowed(destination));
                destination.Data.Failed = VirtualClipboardFailed;
                if (virtualPublishOverride != null) virtualPublishOverride(destination.Data); else destination.Data.Publish();
                // The sequence is read after Publish, so it reflects the clipboard content placed
                // here.
                destination.Sequence = fileClipboard.Sequence;
                deferredDestination = destination;
                ClipboardMessage("Files are available. Paste to start their transfer.");
                SessionLog.Write("file clipboard ready", "Paste required");
                return;
            }
            if (notice.action != "pull" || notice.entries != null) throw new IOException("Invalid file clipboard operation.");
            DeferredSource source = packet.host ? hostFileSource : viewerFileSource;
            // A pull is honoured only for the current source with the same offer, epoch and role,
            // and with an unchanged clipboard sequence.
            if (source == null || source.Notice.offer != notice.offer || source.Epoch != packet.epoch || source.Sequence != fileClipboard.Sequence || source.Host != packet.host) throw new IOException("The copied selection changed. Copy again.");
            VirtualEntry[] currentEntries = await Task.Run(() => VirtualSelection.Describe(source.Paths));
            // Comparing the serialized entries detects any change to the files since the offer.
            // Sequence and permission are rechecked because the describe was awaited.
            if (source.Sequence != fileClipboard.Sequence || noticeJson.Serialize(currentEntries) != noticeJson.Serialize(source.Notice.entries) || !TextClipboardAllowed(packet)) throw new IOException("The copied files changed. Copy again.");
            Task task;
            // The host records the published offer and tells the helper. The viewer starts the
            // paste and returns without waiting for it.
            if (packet.host) {
                publishedClipboardOffer = source.Notice.offer;
                publishedClipboardPaths = source.Paths;
                publishedClipboardSequence = source.Sequence;
                await ClipboardCall<object>(new { command = "clipboard-offer", session = approvedID, epoch = packet.epoch, offer = source.Notice.offer });
            } else task = BeginClipboardCore("paste", packet.epoch, source.Paths, null, true, false, source.Notice.offer);
        }
        async Task<string[]> FetchDeferredFiles(DeferredDestination destination) {
            // ClipboardBusy refuses a paste while another transfer is running.
            if (!DeferredAllowed(destination) || ClipboardBusy) throw new IOException("Clipboard changed or another transfer is running. Copy again.");
            destination.Downloading = true;
            try {
                ClipboardMessage("Pasting files: starting transfer. File transfers shows progress and Cancel.");
                SessionLog.Write("file clipboard paste requested", destination.Scope.host ? "to host" : "to viewer");
                await SendFileNotice(new FileNotice { action = "pull", offer = destination.Notice.offer }, destination.Scope.epoch, destination.Scope.host);
                if (!DeferredAllowed(destination)) throw new IOException("Clipboard or control changed during paste.");
                // Only the viewer starts a copy here; the host waits for the source side to begin.
                if (!destination.Scope.host) await BeginClipboardCore("copy", destination.Scope.epoch, null, destination.Notice.offer, false, true, destination.Notice.offer);
                // The 60 s deadline applies only to the host, and only until clipboardWork carries
                // this offer's ID. The two-hour limit bounds the whole wait, which polls every 25
                // ms until Ready supplies the paths.
                DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                DateTime hardDeadline = DateTime.UtcNow.AddHours(2);
                while (!destination.Ready.Task.IsCompleted) {
                    if (!DeferredAllowed(destination) || DateTime.UtcNow > hardDeadline) throw new IOException("Paste cancelled or control ended.");
                    if (destination.Scope.host && DateTime.UtcNow > deadline && (clipboardWork == null || clipboardWork.Request.id != destination.Notice.offer)) throw new IOException("The source PC did not start the paste. Copy again.");
                    await Task.Delay(25);
                }
                // Any failure above cancels the clipboard work before rethrowing, and Downloading
                // is cleared in every case.
                return await destination.Ready.Task;
            } catch { CancelClipboard(); throw; }
            finally { destination.Downloading = false; }
        }
        async Task ChangeSessionHours(int hours) {
            if (desktopOptions == null) return;
            sessionLength.Enabled = false;
            try {
                try {
                    // The previous hours are restored if the engine call fails, so the saved
                    // option and the engine's limit stay the same. The outer catch then shows the
                    // error.
                    int previous = desktopOptions.SessionHours;
                    desktopOptions.SetSessionHours(hours);
                    try {
                        if (engine != null) await engine.Call<int>(new { command = "session-limit", value = hours });
                    } catch { desktopOptions.SetSessionHours(previous); throw; }
                    // Zero means no limit. For example, 1 gives "up to 1 hour." and 3 gives "up to
                    // 3 hours."
                    result.Text = hours == 0 ? "New connections to this PC can stay open until disconnected." : "New connections to this PC can last up to " + hours + (hours == 1 ? " hour." : " hours.");
                    result.ForeColor = AppTheme.Ink;
                } catch (Exception ex) { ShowError("Could not save session length: " + ex.Message); }
            } finally {
                // The control is re-enabled and the options refreshed whether the change succeeded
                // or failed.
                sessionLength.Enabled = true;
                RefreshDesktopOptions();
            }
        }
    }
}
