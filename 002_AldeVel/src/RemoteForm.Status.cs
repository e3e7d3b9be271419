/*
 * Runs the form's status refresh and its chat and quick-support flows against the engine. Status
 * polls run one at a time, and a result is dropped if the form is closing or busy, or if
 * actionGeneration changed while the read was awaited, so an old snapshot never overwrites newer
 * state. Quick support polls its ticket and exits the application when the ticket is inactive,
 * when sharing stops after having started, or when a poll fails after the ticket's end time. Chat
 * sends and opens are queued as engine jobs under a fresh id and then polled until done. Grid
 * clicks, Alt+C and the chat button all lead to OpenChat.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AldeVel {
public sealed partial class RemoteForm : Form {
    async System.Threading.Tasks.Task RefreshStatus() {
        if (engine == null) return;
        await PollStatus(RequestStatus);
    }

    /// <summary>
    /// The polling flag stops overlapping reads, and the generation is captured before the await so
    /// that any action started meanwhile makes this result stale.
    /// </summary>
    async System.Threading.Tasks.Task PollStatus(Func<System.Threading.Tasks.Task<Snapshot>> readStatus) {
        if (busy || polling || closing) return;
        polling = true;
        long generation = actionGeneration;
        try {
            Snapshot snapshot = await readStatus();
            if (closing || busy || generation != actionGeneration) return;
            Render(snapshot);
            lastError = "";
        } catch (Exception exc) {
            // A repeated message is shown only once until a successful render clears lastError;
            // for example, two failures in a row with the same text show one error.
            if (!closing && !busy && generation == actionGeneration && exc.Message != lastError) {
                ShowError(exc.Message);
                lastError = exc.Message;
            }
        } finally {
            polling = false;
        }
    }
    async System.Threading.Tasks.Task ConnectByNumber(string number) { numberToConnect.Text = number; await ConnectByNumber(); }
    async System.Threading.Tasks.Task StartSupportInvitation() {
        if (engine == null || busy) return;
        try {
            SupportTicket ticket = await engine.Call<SupportTicket>(new Request<string>("support-create"));
            SupportInvitationWindow invitation = new SupportInvitationWindow(ticket, engine, PanelRequest);
            invitation.Show(this);
        } catch (Exception exc) { ShowError(exc.Message); }
    }

    System.Threading.Tasks.Task PanelRequest(string guest) { return ConnectByNumber(guest); }

    async System.Threading.Tasks.Task EnsureQuickSupport() {
        if (engine == null || closing || supportPoll) return;
        supportPoll = true;
        // Poll failures are swallowed unless the current Unix time in milliseconds has reached the
        // ticket's ends value, in which case the application exits.
        try {
            // The network is started and rendered first so that current reflects live state for
            // the sharing checks below.
            if (current == null || current.state == "Offline") Render(await StartNetwork());
            SupportTicket ticket = await engine.Call<SupportTicket>(new Request<string, string>("support-status", QuickSupport.Ticket.id));
            if (IsDisposed) return;
            if (!ticket.active) { ExitApplication(); return; }
            supportStatus.Text = current != null && current.sharing != null ? "Your screen is being shared. You can stop at any time." : "Waiting for " + QuickSupport.Ticket.ownerName + " to connect. You will be asked to allow access.";
            // wasSupportSharing latches once sharing is seen, so a later poll without sharing ends
            // the app instead of going back to waiting.
            if (current != null && current.sharing != null) wasSupportSharing = true; else if (wasSupportSharing) { ExitApplication(); return; }
        } catch { if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= QuickSupport.Ticket.ends) ExitApplication(); }
        finally { supportPoll = false; }
    }

    /// <summary>
    /// Polls at most 80 times, 250 ms apart (about 20 seconds), and returns the job's chats once it
    /// reports done. The engine reports one current job, so a different id means another send
    /// replaced it. A timeout throws without resending.
    /// </summary>
    async System.Threading.Tasks.Task<ChatConversation[]> ChatJobResult(string targetPc, string text, bool open) {
        string jobId = Guid.NewGuid().ToString("N");
        await engine.Call<object>(new Request<string, string, string, string>(open ? "chat-open" : "chat-send", targetPc, text, jobId));
        for (int i = 0; i < 80; i++) {
            await System.Threading.Tasks.Task.Delay(250);
            if (closing || engine == null) throw new InvalidOperationException("AldeVel closed.");
            ChatJob job = await engine.Call<ChatJob>(new Request<string>("chat-result"));
            if (job.id != jobId) throw new InvalidOperationException("Chat operation changed. Please try again.");
            if (job.done) {
                if (!String.IsNullOrEmpty(job.error)) throw new InvalidOperationException(job.error);
                return job.chats;
            }
        }
        throw new System.TimeoutException("Chat delivery could not be confirmed. No automatic resend was attempted.");
    }

    async System.Threading.Tasks.Task DeclineChat(string id) {
        if (engine == null) throw new InvalidOperationException("Connect AldeVel first.");
        ChatConversation[] confirmed = await engine.Call<ChatConversation[]>(new Request<string, string>("chat-decline", id));
        // After the engine confirms, any open window for the conversation is closed and it is
        // marked read so the badges update.
        RenderChats(confirmed); if (chats.ContainsKey(id)) chats[id].Close();
        ChatConversation toRead; if (latestChats.TryGetValue(id, out toRead)) chatRead.Read(toRead); UpdateChatBadges();
    }

    async System.Threading.Tasks.Task OpenIncomingChat(string id) {
        if (engine == null || closing) throw new InvalidOperationException("Connect AldeVel first.");
        ChatConversation item;
        if (!latestChats.TryGetValue(id, out item)) return;
        // Pending or declined conversations need the user's approval first; answering No leaves
        // them unchanged.
        if (item.pending || item.declined) {
            DialogResult choice = MessageBox.Show((IWin32Window)chatInbox ?? this,
                "Allow chat from " + item.name + " until AldeVel exits? This does not grant screen or file access.",
                "Allow chat", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (choice != DialogResult.Yes) return;
            RenderChats(await engine.Call<ChatConversation[]>(new Request<string, string>("chat-approve", id)));
        }
        ChatConversation[] updated = await engine.Call<ChatConversation[]>(new Request<string, string>("chat-reopen", id));
        // The item is looked up again because RenderChats refreshed latestChats after the reopen.
        RenderChats(updated); if (latestChats.TryGetValue(id, out item)) { ShowChat(item, false); chatRead.Read(item); UpdateChatBadges(); }
    }
    async void PeerGridClick(object s, MouseEventArgs e) {
        // Only left clicks open a chat, and only while chatActionClick is set.
        if (e.Button != MouseButtons.Left || !chatActionClick) return;
        ListViewHitTestInfo hit = peers.HitTest(e.Location);
        if (hit.Item != null && CanChatRow(hit.Item)) { hit.Item.Selected = true; await OpenChat(); }
    }

    async void PeerGridKey(object s, KeyEventArgs e) {
        // Any key press clears chatActionClick, so later clicks stop opening chats until the flag
        // is set again.
        chatActionClick = false;
        if (e.Alt && e.KeyCode == Keys.C && CanOpenChat()) {
            // Suppressing the key press keeps Alt+C from also reaching the grid.
            e.Handled = true; e.SuppressKeyPress = true;
            await OpenChat();
        }
    }

    async void ChatButtonClick(object s, EventArgs e) { await OpenChat(); }
}
}
