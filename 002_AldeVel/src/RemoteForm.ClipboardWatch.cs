/*
 * Moves files and text between the local clipboard and the remote session. On each timer tick,
 * WatchClipboard checks the host-side watch while local input control is active, then the
 * viewer-side watch, and sends any changed files or text. A received transfer ends in
 * FlushClipboard, which unpacks the archive and gives the files to a deferred paste, the host
 * clipboard or the local clipboard. EndClipboard finishes each ClipboardWork once, guarded by its
 * Ended flag. Working marks the time FlushClipboard is still using the work, and once it stops it
 * cleans up a work that has already ended.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Working stays true until the finally block. A failure is only recorded inside the try,
        /// so the work is no longer marked working when EndClipboard runs with the error.
        /// </summary>
        private async Task FlushClipboard(ClipboardWork work, string archive)
        {
            string error = null;
            work.Working = true;
            try
            {
                await CheckClipboard(work); ClipboardMessage("Preparing files for paste...");
                // Unpacking runs on a pool thread. If it throws but the request was already
                // accepted for this id and sequence, the files already on the clipboard are used;
                // otherwise the exception propagates.
                string[] files = await Task.Run(() => { try { return fileClipboard.Prepare(archive); } catch (Exception) { if (!fileClipboard.IsAccepted(work.Request.id, work.Sequence)) throw; return fileClipboard.Files(); } });
                // Checked again because the clipboard can change while the archive is being
                // prepared.
                await CheckClipboard(work);
                // There are three destinations: a deferred paste waiting on Ready, the host
                // clipboard, or the local clipboard. The host clipboard gets the Keys.V shortcut
                // only for a non-staged request whose window, title and sequence still match. The
                // local clipboard must still be pending for this request and sequence.
                if (work.Deferred) {
                    if (!IsDeferredReceive(work) || !DeferredAllowed(deferredDestination)) {
                        throw new IOException("The clipboard or control changed during paste.");
                    }
                    VirtualSelection.Resolve(deferredDestination.Notice.entries, files);
                    // Completing Ready hands the resolved file list to the deferred paste that is
                    // waiting on it.
                    work.Keep = true; deferredDestination.Ready.TrySetResult(files);
                }
                else if (work.Host) { IntPtr owner = fileClipboard.Window; if (work.Sequence != fileClipboard.Sequence) throw new IOException("The remote clipboard changed. Copy the files again."); bool paste = !work.Request.stage && ClipboardRules.SameDestination(work.Window, work.Title, work.Sequence, owner, fileClipboard.Title(owner), fileClipboard.Sequence); fileClipboard.SetFiles(files); work.Keep = true; if (paste) ClipboardInput(work.Request.epoch, ClipboardRules.Shortcut((int)Keys.V)); }
                else { if (!fileClipboard.IsPending(work.Request.id, work.Sequence)) throw new IOException("Your local clipboard changed. Copy the remote files again when ready."); fileClipboard.SetFiles(files); work.Keep = true; }
                // Deleting the archive is best-effort, so a failure here does not fail the
                // transfer.
                try { File.Delete(archive); } catch { }
                // If this call throws, Ended is already set, so the later call with the error
                // returns at once.
                await EndClipboard(work, null, true);
            }
            catch (Exception ex) { error = ex.Message; }
            finally { work.Working = false; if (work.Ended) CleanClipboard(work); }
            if (error != null) await EndClipboard(work, error, true);
        }
        /// <summary>
        /// Later calls return early because of the Ended flag, and a null or empty error counts as
        /// success. A staged local success records its epoch and sequence. A deferred failure
        /// faults Ready with an IOException. The remote side gets clipboard-finish with an empty
        /// reason on success, and on failure any transfer with a FileId is cancelled. Errors from
        /// these remote calls are swallowed.
        /// </summary>
        private async Task EndClipboard(ClipboardWork work, string error, bool notify = true)
        { if (work == null || work.Ended) return; work.Ended = true; work.Cancel.Cancel(); bool ok = string.IsNullOrEmpty(error); if (!ok && work.Deferred && IsDeferredReceive(work)) deferredDestination.Ready.TrySetException(new IOException(error)); if (ok && !work.Host && work.Request.stage) { stagedClipboardEpoch = work.Request.epoch; stagedClipboardSequence = work.Sequence; } ClipboardMessage(ok && work.Deferred ? "Files transferred. Windows is completing the paste." : ok ? (work.Request.kind == "copy" ? "Files ready. Paste into a local folder." : "Files ready on the remote PC. Use Paste in the destination folder.") : error); SessionLog.Write(ok ? "clipboard complete" : "clipboard failed", work.Request.kind + (work.Request.stage ? " staged" : "")); try { if (!work.Deferred && !work.Host && work.Request.kind == "copy" && fileClipboard.IsPending(work.Request.id, work.Sequence)) fileClipboard.Clear(); } catch { } try { if (!closing && (engine != null || clipboardCommands != null)) { if (notify) await ClipboardCall<object>(new { command = "clipboard-finish", clipboardId = work.Request.id, reason = error ?? "" }); if (!string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(work.FileId)) await ClipboardCall<FileTransfers>(new { command = "file-cancel", id = work.FileId }); } } catch { }
            // Completion is set only after the remote notification has been attempted.
            work.Completion.TrySetResult(ok);
            CleanClipboard(work);
        }
        
        private async void OnClipboardTimer(object s, EventArgs e)
        {
            await WatchClipboard(false);
        }
        
        /// <summary>
        /// The tick is skipped while dragging, closing, blocked, inside the one-second retry
        /// backoff, or while a previous tick is still awaiting. clipboardTickBusy stops ticks from
        /// overlapping.
        /// </summary>
        private async Task WatchClipboard(bool force)
        { if (capturingDragFiles || clipboardTickBusy || closing || sessionBlocked || engine == null || DateTime.UtcNow < clipboardRetryAfter || !ScreenGrab.Available()) return; clipboardTickBusy = true; ClipboardWatch currentWatch = null; try
            { bool busy = ClipboardBusy; uint transferSequence = fileClipboard.Sequence; if (localControlEpoch != null && (hostClipboardActiveOverride != null ? hostClipboardActiveOverride() : injector != null && injector.Active))
            {
                if (hostClipboardWatch.Changed(localControlEpoch, transferSequence, fileClipboard.Received(), busy, false))
                {
                    currentWatch = hostClipboardWatch;
                    // The watch is reset with the sequence read after Files(), so the same change
                    // is not reported again.
                    var files = fileClipboard.Files(); hostClipboardWatch.Reset(localControlEpoch, fileClipboard.Sequence);
                    if (files != null) await SendFilesFromClipboard(files, localControlEpoch, true, null);
                    else
                    {
                        hostFileSource = null;
                        string text = fileClipboard.Text();
                        // currentWatch is cleared so that a failed text send neither retries nor
                        // ignores the watch.
                        if (text != null) { currentWatch = null; await SendTextClipboardAsync(localControlEpoch, text, true); }
                    }
}
            }
            else hostClipboardWatch.Reset(null, transferSequence);
            // Uses the same steps as the host side, but for the viewer's clipboard epoch, and
            // passes force through to Changed.
            string epoch = viewer == null ? null : viewer.ClipboardEpoch; if (epoch != null && viewerClipboardWatch.Changed(epoch, transferSequence, fileClipboard.Received(), busy, force))
            { currentWatch = viewerClipboardWatch; var files = fileClipboard.Files(); transferSequence = fileClipboard.Sequence; viewerClipboardWatch.Reset(epoch, transferSequence); if (files != null) await SendFilesFromClipboard(files, epoch, false, null); else if (files == null) { viewerFileSource = null; string text = fileClipboard.Text(); if (text != null) { currentWatch = null; await SendTextClipboardAsync(epoch, text, false); } } }
            else if (epoch == null) { viewerClipboardWatch.Reset(null, transferSequence); stagedClipboardEpoch = null; } }
            catch (Exception ex) { if (currentWatch != null) { if (ex is ClipboardSelectionException) currentWatch.IgnoreCurrent(); else currentWatch.Retry(); } clipboardRetryAfter = DateTime.UtcNow.AddSeconds(1); ClipboardMessage("Clipboard: " + ex.Message); SessionLog.Failure("clipboard sync failed", ex, "offer or send"); }
            finally { clipboardTickBusy = false; }
        }
        private async Task CopyClipboardFiles(string kind, string epoch, string[] paths)
        {
            // Only the paste kind can start a file transfer; copy requests are rejected with a
            // message.
            if (kind != "paste") throw new IOException("Paste in the destination folder to transfer files.");
            // The revision is read before any send, so PasteStagedClipboard receives the value
            // from when this request arrived.
            long destinationRevision = viewer == null ? 0 : viewer.ClipboardDestinationRevision;
            var source = viewerFileSource;
            // Files are sent again only if nothing is staged or the staged source belongs to
            // another sequence or epoch.
            if (source == null || source.Sequence != fileClipboard.Sequence || source.Epoch != epoch) await SendFilesFromClipboard(paths, epoch, false, null);
            // The user is prompted to paste manually when there is no viewer or the staged paste
            // is not done.
            if (viewer == null || !viewer.PasteStagedClipboard(epoch, destinationRevision)) ClipboardMessage("Files copied. Choose the remote destination and paste.");
        }
        private async void OnClipboardPollRequested(object s, EventArgs e) => await ReceiveClipboardText();
    }
}
