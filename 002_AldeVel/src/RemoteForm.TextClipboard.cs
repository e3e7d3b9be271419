/*
 * Exchanges text clipboard contents with the remote side through clipboard commands, alongside a
 * few peer-list and broker handlers. Sending runs one at a time under the textClipboardSend
 * semaphore, skips a repeat of the last delivered clipboard sequence, epoch and host, then polls
 * for a matching result. Receiving fetches one packet per poll and applies it only if the local
 * clipboard is unchanged since the poll began. It then acknowledges the packet and backs off after
 * failures.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel {
public sealed partial class RemoteForm : Form {
    private async void SendPeersSelected(object sender,EventArgs e) { if(CanSendContextFile()) await SendFileTo(peers.SelectedItems[0].Tag as string,null); }
    private async void ConnectPeersSelected(object sender,EventArgs e) { if(CanConnectContext()) await ConnectSelectedAsync(); }
    private async void PollBrokerTick(object sender,EventArgs e) { await PollClipboardBroker(); }
    /// <summary>
    /// Does nothing without an approved ID; all=true sends broker-stop, otherwise broker-revoke,
    /// and any failure of the call is ignored.
    /// </summary>
    private async void EndBrokerAccess(bool all) {
        string id=approvedID;
        if(id==null) return;
        try { await engine.Call<object>(new{command=all?"broker-stop":"broker-revoke",id=id}); } catch {}
    }
    internal async Task SendTextClipboardAsync(string epoch,string text,bool host) {
        TextClipboardRules.Validate(text);
        // The sequence is read before waiting on the semaphore, so a clipboard change while queued
        // fails the check below instead of sending stale text.
        uint sequence=fileClipboard.Sequence;
        await textClipboardSend.WaitAsync();
        try {
            // Skips a send of text already delivered for the same sequence, epoch and host.
            if(textSentSequence==sequence&&textSentEpoch==epoch&&textSentHost==host) return;
            TextClipboardPacket packet=new TextClipboardPacket{epoch=epoch,host=host,session=host?approvedID:null};
            if(!TextClipboardAllowed(packet)||fileClipboard.Sequence!=sequence) throw new IOException("The clipboard or control session changed. Copy again.");
            string id=NewClipboardID();
            await ClipboardCall<object>(new{command="clipboard-text-send",clipboardId=id,epoch=epoch,text=text,host=host});
            DateTime end=DateTime.UtcNow.AddSeconds(10);
            // Polls every 50 ms for up to 10 seconds, accepting only a finished result with this
            // call's clipboard ID, and stops early if sharing is no longer allowed.
            while(DateTime.UtcNow<end) {
                if(!TextClipboardAllowed(packet)) throw new IOException("Text clipboard sharing stopped because control ended.");
                TextClipboardResult reply=await ClipboardCall<TextClipboardResult>(new{command="clipboard-text-result"});
                if(reply!=null&&reply.id==id&&reply.done) {
                    if(!string.IsNullOrEmpty(reply.error)) throw new IOException(reply.error);
                    // The sent state is recorded only after an error-free result, so a failed or
                    // timed-out send can be retried.
                    textSentSequence=sequence; textSentEpoch=epoch; textSentHost=host; return;
                }
                await Task.Delay(50);
            }
            throw new IOException("Text copy timed out. Update AldeVel on both PCs and copy again.");
        } finally { textClipboardSend.Release(); }
    }
    private async Task ReceiveClipboardText() {
        // Skips the poll while one is running, during closing or a blocked session, when no
        // command channel exists, or when no control or viewer epoch applies.
        if(textClipboardPolling||closing||sessionBlocked||(engine==null&&clipboardCommands==null)||(textClipboardAllowedOverride!=null&&localControlEpoch==null)||(textClipboardAllowedOverride==null&&localControlEpoch==null&&(viewer==null||viewer.ClipboardEpoch==null))) return;
        string epoch = localControlEpoch ?? (viewer==null ? null : viewer.ClipboardEpoch);
        // A new epoch clears the failure count and backoff.
        if(epoch!=textPollEpoch) { textPollEpoch=epoch; textPollFailures=0; textPollRetryAfter=DateTime.MinValue; }
        if(DateTime.UtcNow<textPollRetryAfter) return;
        textClipboardPolling=true;
        string op="poll";
        try {
            // Snapshot used to reject the packet if the clipboard changes before it is applied.
            uint sequence=fileClipboard.Sequence; string previous=fileClipboard.Text();
            TextClipboardPacket packet=await ClipboardCall<TextClipboardPacket>(new{command="clipboard-text-poll"});
            if(packet==null) { textPollFailures=0; return; }
            string error=null;
            try {
                if(!packet.notice) TextClipboardRules.Validate(packet.text);
                if(!TextClipboardAllowed(packet)||ClipboardBusy||fileClipboard.Sequence!=sequence||fileClipboard.Text()!=previous) throw new IOException("Clipboard changed during text copy.");
                if(packet.notice) await ReceiveFileNotice(packet); else fileClipboard.SetText(packet.text);
                hostClipboardWatch.Reset(localControlEpoch,fileClipboard.Sequence);
                viewerClipboardWatch.Reset(viewer==null?null:viewer.ClipboardEpoch,fileClipboard.Sequence);
            } catch(Exception ex) { error="Clipboard unavailable or changed."; if(packet.notice) { ClipboardMessage("File clipboard: "+ex.Message); SessionLog.Write("file clipboard notice rejected",ex.GetType().Name); } }
            // Marks the ack step so a failure is logged as an ack failure, not a poll failure.
            op="ack";
            await ClipboardCall<object>(new{command="clipboard-text-ack",clipboardId=packet.id,reason=error??""});
            textPollFailures=0;
        } catch(Exception ex) {
            textPollFailures=Math.Min(5,textPollFailures+1);
            // Backoff is min(30, 2^failures) seconds: 2, 4, 8, 16, then 30 once failures reach the
            // cap of 5.
            textPollRetryAfter=DateTime.UtcNow.AddSeconds(Math.Min(30,1<<textPollFailures));
            if(!closing) SessionLog.Failure("text clipboard delivery failed",ex,op);
        } finally { textClipboardPolling=false; }
    }
}
}
