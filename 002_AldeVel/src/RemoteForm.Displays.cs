/*
 * Handles three session actions on the form: reopening a chat with the selected peer, choosing
 * which displays a screen session publishes, and switching the captured display when a change
 * arrives. Each one calls the engine and then updates form state shared with other handlers, such
 * as latestChats, closedChats, sessionDisplays, captureBounds and the control epochs.
 * SwitchDisplay pauses host input and clipboard work and waits for any running capture to finish.
 * It then checks the monitor layout again, publishes a fresh frame, and asks the engine for a
 * readiness snapshot before it turns control back on. If a switch fails, screen sharing stops,
 * unless the session or capture epoch has moved on in the meantime.
 */
namespace AldeVel
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.ServiceProcess;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;
    using System.Windows.Forms;
    public sealed partial class RemoteForm : Form
    {
        async Task ReopenChat()
        {
            if (!CanOpenChat()) return;
            var peerTag = peers.SelectedItems[0].Tag as string;
            try
            {
                ChatConversation active;
                // The lookup key is the tag without its "node:" prefix. A pending or declined
                // conversation is handed to OpenChatPeer instead of being reopened through the
                // engine.
                if (latestChats.TryGetValue(peerTag.Replace("node:", ""), out active)
                    && (active.pending || active.declined))
                {
                    await OpenChatPeer(active.peerId);
                    return;
                }
                // A peer already in latestChats gets a "chat-reopen" command. Any other peer goes
                // through ChatExchange with an empty message.
                var conversations = latestChats.ContainsKey(peerTag.Replace("node:", ""))
                    ? await engine.Call<ChatConversation[]>(
                        new { command = "chat-reopen", peerId = peerTag.Replace("node:", "") })
                    : await ChatExchange(peerTag, "", true);
                // A null result counts as empty. Only the conversation matching the selected tag
                // is shown, marked read and removed from closedChats, but every returned
                // conversation is rendered.
                foreach (var item in conversations ?? new ChatConversation[0])
                    if ("node:" + item.peerId == peerTag)
                    {
                        closedChats.Remove(item.peerId);
                        ShowChat(item, false);
                        chatRead.Read(item);
                        UpdateChatBadges();
                    }
                RenderChats(conversations);
            }
            catch (Exception error)
            {
                // Failures are shown as an information box and are not rethrown.
                MessageBox.Show(this, error.Message, "Chat unavailable",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        async Task SelectSessionDisplays(bool all, Rectangle bounds)
        {
            var displays = MonitorCatalog.Read();
            RemoteDisplay selected = null;
            // Matching is by exact bounds. If several displays share those bounds, the last one
            // wins.
            foreach (var display in displays)
                if (display.Bounds == bounds) selected = display;
            if (selected == null) throw new IOException("The selected screen is no longer connected.");
            sessionDisplays = all ? displays : new[] { selected };
            await engine.Call<object>(new
            {
                command = "screen-displays", id = approvedID, displays = sessionDisplays, displayId = selected.id
            });
        }

        async Task SwitchDisplay(DisplayChange change)
        {
            // The token is recorded before the first await, so a second delivery of the same
            // change is ignored, and so is a switch requested while another one is running.
            if (displaySwitchBusy || closing || approvedID == null || handledDisplayToken == change.token) return;
            handledDisplayToken = change.token;
            displaySwitchBusy = true;
            var session = approvedID;
            // Raising the epoch makes older work stale. After every await, a check returns quietly
            // if the session, the epoch or the blocked state has changed.
            var epoch = ++captureEpoch;
            string failure = null;
            try
            {
                try
                {
                    // Host input stops and localControlEpoch is cleared, so no input is sent
                    // against the old bounds during the switch.
                    if (hostInputPump != null) hostInputPump.Stop();
                    localControlEpoch = null;
                    if (clipboardWork != null && clipboardWork.Host) CancelClipboard();
                    // Polls every 15 ms until the capture that is already running has finished.
                    while (captureBusy && !closing && approvedID == session)
                        await Task.Delay(15);
                    if (closing || sessionBlocked || approvedID != session || epoch != captureEpoch) return;
                    var published = MonitorCatalog.Find(sessionDisplays, change.id);
                    var connected = MonitorCatalog.Find(MonitorCatalog.Read(), change.id);
                    // The display must exist in both the published list and the connected list
                    // with identical bounds. Otherwise the viewer's layout is out of date.
                    if (published == null || connected == null || published.Bounds != connected.Bounds)
                        throw new IOException("The selected screen changed. Reconnect to refresh the display layout.");
                    captureBounds = published.Bounds;
                    controlDesktop = SystemInformation.VirtualScreen;
                    tileEncoder = new ScreenTileEncoder();
                    // Copying to locals ties the background capture to this switch's encoder and
                    // bounds, even if the fields change during the await.
                    var encoder = tileEncoder;
                    var bounds = captureBounds;
                    var quality = current != null && current.sharing != null ? current.sharing.quality : "high";
                    var frame = await Task.Run(() => encoder.Capture(bounds, quality));
                    if (closing || sessionBlocked || approvedID != session || epoch != captureEpoch) return;
                    await engine.PublishFrame(session, frame);
                    if (closing || sessionBlocked || approvedID != session || epoch != captureEpoch) return;
                    var snapshot = await engine.Call<Snapshot>(new
                    {
                        command = "screen-display-ready", id = session, token = change.token
                    });
                    if (closing || sessionBlocked || approvedID != session || epoch != captureEpoch) return;
                    var control = snapshot.sharing == null ? null : snapshot.sharing.control;
                    // Control resumes only when the snapshot allows it with a non-empty epoch. The
                    // pump then restarts with the new bounds.
                    if (control != null && control.allowed && !string.IsNullOrEmpty(control.epoch))
                    {
                        localControlEpoch = control.epoch;
                        localControlRevision = control.revision;
                        ResetHostClipboard();
                        hostInputPump.Start(session, control.epoch, captureBounds, controlDesktop);
                    }
                    if (banner != null)
                    {
                        banner.Dispose();
                        banner = null;
                    }
                    Render(snapshot);
                }
                catch (Exception error)
                {
                    failure = error.Message;
                }
            }
            finally
            {
                displaySwitchBusy = false;
            }
            // An error is acted on only while the same session and epoch are still current, so a
            // failure from a superseded switch is dropped.
            if (failure != null && approvedID == session && epoch == captureEpoch && !closing)
                await StopScreen(failure);
        }
    }
}
