/*
 * Moves copied files between this PC and a remote peer through the clipboard, and also saves a
 * peer found by device number and refreshes the peer list. A transfer is one ClipboardWork, stored
 * in clipboardWork while it runs. BeginClipboardCore opens it with the engine,
 * CreatePendingClipboard or a paste gathers the files, PackClipboard zips and sends them, and
 * Accept prepares a folder for an incoming archive. CheckClipboard runs between the awaited steps,
 * so a transfer stops when local control ends or the other PC fails the request. Errors caught in
 * BeginClipboardCore, CreatePendingClipboard and Accept are passed to EndClipboard as text.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel
{
    public sealed partial class RemoteForm : Form
    {
        private async Task SaveDeviceNumber(string number)
        {
            // The engine turns the number into a peer; a null reply or an empty peerId throws
            // before any list or search state is changed.
            Peer peer = await engine.Call<Peer>(new { command = "resolve-number", number = number });
            if (peer == null || string.IsNullOrEmpty(peer.peerId))
                throw new InvalidOperationException("The device could not be identified.");

            pcSearch.Text = "";
            androidSection = IsAndroid(peer);
            RestorePcToList(peer.peerId);
            Render(await engine.Call<Snapshot>(new { command = "status" }));
            // After the fresh render, only the row whose Tag equals "node:" plus the peer id stays
            // selected and is scrolled into view.
            foreach (ListViewItem item in peers.Items)
            {
                item.Selected = (string)item.Tag == "node:" + peer.peerId;
                if (item.Selected) item.EnsureVisible();
            }
            result.Text = "Saved " + peer.name + ". Access permissions are unchanged. Use Options → File transfers → Add files… to send a file.";
        }

        async Task RefreshPeers()
        {
            Snapshot refreshed = await engine.Call<Snapshot>(new { command = "status" });
            peers.Tag = null;
            Render(refreshed);
        }

        async Task CheckClipboard(ClipboardWork work)
        {
            // The check runs before and after the engine call because control can end while the
            // call is awaited.
            if (!LocalClipboardAllowed(work)) throw new IOException("Clipboard transfer stopped because control ended.");
            ClipboardRequest now = await ClipboardCall<ClipboardRequest>(new
            {
                command = "clipboard-check", clipboardId = work.Request.id, role = work.Host ? "host" : "viewer"
            });
            // The other PC may have ended the request, or restaged it when its destination changed.
            if (now != null && now.id == work.Request.id)
            {
                // A Failed state becomes an IOException with the remote error text, or a generic
                // cancellation message when that text is empty; otherwise only the stage is copied
                // into the local request.
                if (now.state == "Failed") throw new IOException(string.IsNullOrEmpty(now.error) ? "The clipboard transfer was cancelled on the other PC." : now.error);
                work.Request.stage = now.stage;
            }
            if (!LocalClipboardAllowed(work)) throw new IOException("Clipboard transfer stopped because control ended.");
        }

        async Task BeginClipboardCore(string kind, string epoch, string[] paths, string offer, bool stage, bool deferred, string transferID)
        {
            // Only one transfer runs at a time, so a second request while one is active shows a
            // message and returns.
            if (clipboardWork != null && !clipboardWork.Ended)
            {
                ClipboardMessage("A clipboard transfer is already running. Please wait.");
                return;
            }
            ClipboardWork work = new ClipboardWork();
            work.Deferred = deferred;
            work.Request = new ClipboardRequest
            {
                id = transferID ?? NewClipboardID(), kind = kind, epoch = epoch, offer = offer, stage = stage
            };
            // The work is stored before the first await, so calls that overlap with this one see a
            // transfer already running.
            clipboardWork = work;
            work.Working = true;
            string error = null;
            SessionLog.Write("clipboard started", kind + (stage ? " staged" : ""));
            try
            {
                work.Sequence = fileClipboard.Sequence;
                // A copy that is not deferred marks the clipboard pending under this request id
                // and records the sequence it returns; otherwise the current sequence is kept as
                // the baseline.
                if (kind == "copy" && !deferred) work.Sequence = fileClipboard.MarkPending(work.Request.id);
                ClipboardMessage(kind == "copy" ? "Copying files to this PC... Wait for Files ready, then paste."
                    : (stage ? "Copying files to the remote clipboard..." : "Sending copied files... Keep the remote destination window open."));
                // The engine's reply replaces the local request, so later steps read fields such
                // as peerId from it.
                work.Request = await ClipboardCall<ClipboardRequest>(new { command = "clipboard-begin", clipboardId = work.Request.id, clipboardKind = kind,
                    epoch = epoch, clipboardOffer = offer ?? "", clipboardStage = stage });
                await CheckClipboard(work);
                // Only paste packs and sends files at once; copy waits for the files to arrive.
                if (kind == "paste") await PackClipboard(work, paths);
            }
            catch (Exception ex) { error = ex.Message; }
            finally { work.Working = false; if (work.Ended) CleanClipboard(work); }
            // If the work ended while Working was set, the finally block cleans it up; a caught
            // error then ends the work here, outside the try.
            if (error != null) await EndClipboard(work, error, true);
        }

        async Task CreatePendingClipboard(ClipboardWork work)
        {
            work.Working = true;
            string error = null;
            try
            {
                await CheckClipboard(work);
                if (!string.IsNullOrEmpty(work.Request.offer))
                {
                    // An offer is honoured only while the published offer, clipboard sequence and
                    // paths still match; any change asks the user to copy again.
                    if (work.Request.offer != publishedClipboardOffer || fileClipboard.Sequence != publishedClipboardSequence || publishedClipboardPaths == null)
                        throw new IOException("The copied selection changed. Copy the files again.");
                    await PackClipboard(work, publishedClipboardPaths);
                    return;
                }
                // Without an offer, the source window and its title must still match those
                // recorded on the work before the copy shortcut is sent.
                IntPtr currentWindow = fileClipboard.Window; if (currentWindow != work.Window || fileClipboard.Title(currentWindow) != work.Title) throw new IOException("The source window changed. Select the files and copy again.");
                ClipboardInput(work.Request.epoch, ClipboardRules.Shortcut((int)Keys.C));
                // Polls every 50 ms for up to 2000 ms, about 40 checks, until the clipboard
                // sequence changes, and stops early if control ends.
                for (int waited = 0; fileClipboard.Sequence == work.Sequence && waited < 2000; waited += 50)
                {
                    await Task.Delay(50);
                    if (!LocalClipboardAllowed(work)) throw new IOException("Control ended while copying.");
                }
                if (fileClipboard.Sequence == work.Sequence) throw new IOException("No new files were copied. Select files in Explorer and press Ctrl+C again.");
                string[] captured = fileClipboard.Files();
                // The sequence changed, but a null file list means the new clipboard content holds
                // no files.
                if (captured == null) throw new IOException("No files were selected. Text copying still works within the remote PC.");
                await PackClipboard(work, captured);
            }
            catch (Exception ex) { error = ex.Message; }
            finally { work.Working = false; if (work.Ended) CleanClipboard(work); }
            if (error != null) await EndClipboard(work, error, true);
        }

        async Task PackClipboard(ClipboardWork work, string[] paths)
        {
            await CheckClipboard(work);
            // The archive goes into a new folder; packing runs on a worker thread and can be
            // cancelled through work.Cancel.
            work.Folder = ClipboardArchive.NewFolder(null);
            ClipboardMessage("Preparing copied files...");
            work.Archive = await Task.Run(() => ClipboardArchive.Pack(paths, work.Folder, work.Cancel.Token));
            // Checked again after the pack, which may take long, so a request that ended meanwhile
            // is not sent.
            await CheckClipboard(work);
            FileTransfers sent = await ClipboardCall<FileTransfers>(new
            { command = "file-send", peerId = work.Request.peerId, path = work.Archive, clipboardId = work.Request.id, clipboardKind = work.Request.kind });
            // FileId is set only when the engine reports an outgoing transfer.
            if (sent.outgoing != null) work.FileId = sent.outgoing.id;
            ClipboardMessage("Transferring copied files...");
            RenderFiles(sent);
        }

        private async Task Accept(ClipboardWork work, FileTransfer transfer)
        {
            string error = null;
            try
            {
                await CheckClipboard(work);
                // A transfer over this size is refused before any folder is created.
                if (transfer.size > 8606711808L) throw new IOException("Clipboard archive is too large.");
                work.Folder = ClipboardArchive.NewFolder(null);
                work.Archive = Path.Combine(work.Folder, "received.zip");
                FileTransfers accepted = await ClipboardCall<FileTransfers>(new
                { command = "file-accept", id = transfer.id, path = work.Archive });
                // The file list is not rendered again while the form is closing.
                if (!closing) RenderFiles(accepted);
            }
            catch (Exception ex) { error = ex.Message; }
            if (error != null) await EndClipboard(work, error, true);
        }
    }
}
