/*
 * Connects to the selected peer, drives file transfers through engine commands, and approves an
 * incoming screen-control offer. Each file action sends a named command with the transfer id to
 * the engine and redraws the list from the FileTransfers it returns. Connecting and approving both
 * wait until the shared busy flag clears, stop if the form is closing, and then run their work
 * through Action. Approval also blocks re-entry with connectionApproving and uses captureEpoch to
 * notice a newer capture starting while it waits on the engine.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Automation;

namespace AldeVel
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Polls every 25 ms until no other action holds busy. If a viewer already exists it is
        /// brought forward instead of opening a second one.
        /// </summary>
        async Task ConnectSelectedAsync()
        {
            while (busy && !closing) await Task.Delay(25);
            if (closing) return;
            if (viewer != null)
            {
                viewer.Activate();
                return;
            }
            if (peers.SelectedItems.Count == 0 || String.IsNullOrEmpty(target.Text)) return;
            // Because && binds tighter than ||, the peer's second column must read "Online" only
            // when PublicNetwork is false. The engine state must be "Running" in both cases.
            if (current == null || current.state != "Running" || !PublicNetwork && peers.SelectedItems[0].SubItems[1].Text != "Online")
            {
                result.Text = "That PC is offline. Open AldeVel on it and wait for it to appear online.";
                return;
            }
            // The target name is copied before the await, so editing the text box later does not
            // change which PC is opened.
            string connectedTarget = target.Text;
            await Action(async delegate { await OpenViewer(connectedTarget); });
        }

        async void SendFileClicked(object sender, EventArgs e)
        {
            await SendFileTo(target.Text, null);
        }

        async Task FileActionAsync(string id, bool pause)
        {
            if (engine == null || closing) return;
            // A pause of true sends "file-pause" and false sends "file-resume".
            RenderFiles(await engine.Call<FileTransfers>(pause ? "file-pause" : "file-resume", id));
        }
        async Task RetryFileAsync(string id)
        {
            if (engine == null || closing) return;
            RenderFiles(await engine.Call<FileTransfers>("file-retry", id));
        }
        async Task CancelFileAsync(string id)
        {
            try
            {
                if (engine == null || closing) return;
                RenderFiles(await engine.Call<FileTransfers>("file-cancel", id));
            }
            catch (Exception ex) { ShowError(ex.Message); }
        }
        /// <summary>
        /// Returns true only when the engine accepted the save path. On failure the error is shown,
        /// and automatic saves skip the dialog box.
        /// </summary>
        async Task<bool> SaveTransferFileAsync(string id, string path, bool automatic)
        {
            try
            {
                RenderFiles(await engine.Call<FileTransfers>("file-approve", id, path, automatic));
                return true;
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
                if (!automatic) MessageBox.Show(this, ex.Message, "Could not save file", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
        }

        async Task Approve(ScreenInfo offer, Screen display, bool remember, bool automatic)
        {
            // all is never set to false, so every display is selected for the session and a
            // remembered trust is stored with "*".
            bool all = true;
            if (display == null) display = Screen.PrimaryScreen;
            // Refuses to start while another approval is running. The finally below clears the
            // flag on every exit, including the early returns.
            if (connectionApproving || closing || screenStopping) return;
            connectionApproving = true;
            try
            {
                try
                {
                    while (busy && !closing) await Task.Delay(25);
                    if (closing || screenStopping || current == null || current.requestsPaused) return;
                    await Action(async delegate
                    {
                        string error = null;
                        // Each attempt takes a new epoch. If another capture bumps captureEpoch
                        // during the engine call, the later check fails.
                        int epoch = ++captureEpoch;
                        try
                        {
                            // Automatic approvals re-check trust for this peer, display, lock
                            // state and paused flag.
                            if (automatic && (trusted == null || !trusted.CanConnect(offer.peerId, display.DeviceName, !sessionBlocked && ScreenGrab.Available(), current.requestsPaused))) throw new IOException("Trusted permission changed. Connect again for fresh approval.");
                            if (!ScreenGrab.Available()) throw new IOException("Unlock this desktop before connecting.");
                            bool found = false;
                            // The chosen display must still exist with the same device name and
                            // bounds.
                            foreach (Screen candidate in Screen.AllScreens) if (candidate.DeviceName == display.DeviceName && candidate.Bounds == display.Bounds) found = true;
                            if (!found) throw new IOException("The selected display changed. Connect again.");
                            if (!RegisterHotKey(Handle, StopControlHotkey, 0x4006, (uint)Keys.F12)) throw new IOException("Ctrl+Shift+F12 is already in use. Close the other app using that shortcut, then connect again.");
                            hotkey = true;
                            sessionBlocked = false;
                            approvedID = offer.id;
                            captureBounds = display.Bounds;
                            // Session hours from the stored trust are sent only for automatic
                            // approvals of a known peer. Otherwise null is sent.
                            Snapshot snapshot = await engine.Call<Snapshot>("screen-approve-control", offer.id, automatic && trusted.Find(offer.peerId) != null ? (int?)trusted.Find(offer.peerId).sessionHours : null);
                            // Any change made while awaiting the engine is thrown as an error, so
                            // it goes through the cleanup below.
                            if (closing || sessionBlocked || epoch != captureEpoch || approvedID != offer.id || !hotkey) throw new IOException("Sharing changed before the connection could start.");
                            await SelectSessionDisplays(all, display.Bounds);
                            ControlInfo control = snapshot.sharing == null ? null : snapshot.sharing.control;
                            if (control == null || !control.allowed || String.IsNullOrEmpty(control.epoch)) throw new IOException("That connection request has expired.");
                            controlDesktop = SystemInformation.VirtualScreen;
                            localControlEpoch = control.epoch;
                            ResetHostClipboard();
                            localControlRevision = control.revision;
                            hostInputPump.Start(approvedID, control.epoch, captureBounds, controlDesktop);
                            Render(snapshot);
                            SessionLog.Write("connection allowed", remember ? "Trust requested" : "");
                            if (remember && trusted != null)
                            {
                                // A failure here is caught on its own, so the connection stays up
                                // even when the PC cannot be remembered.
                                try { trusted.Remember(offer.peerId, offer.peer, all ? "*" : display.DeviceName); UpdateButtons(); }
                                catch (Exception ex) { ShowError("Connected once, but could not remember this PC: " + ex.Message); }
                            }
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                        }
                        // On success nothing more is done. Any error stops local capture, tells
                        // the engine "screen-stop", and then shows the message.
                        if (error == null) return;
                        StopLocalCapture();
                        await engine.Call<Snapshot>("screen-stop");
                        ShowError(error);
                    });
                }
                catch (Exception ex) { ShowError(ex.Message); }
            }
            finally { connectionApproving = false; }
        }
    }
}
