/*
 * Ties Windows session and power events and the form's capture timers to screen sharing, and moves
 * file offers and drags between host and viewer over the clipboard channel. ConfigureRuntimeHooks
 * subscribes to SystemEvents only when runtime is true, and its FormClosed handler disposes both
 * capture timers and unsubscribes under the same flag. Each file offer waits until
 * clipboardTickBusy clears or a deadline passes. It then puts the paths on fileClipboard, resets
 * the matching watch to the new sequence under the epoch, and sends.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;

namespace AldeVel {
  public sealed partial class RemoteForm : Form {
    async void SessionChanged(object s, EventArgs e) { await StopScreen("Screen sharing stopped."); }
    void ConfigureRuntimeHooks(bool runtime) {
      if (runtime) {
        Microsoft.Win32.SystemEvents.SessionSwitch += SessionChanged;
        Microsoft.Win32.SystemEvents.PowerModeChanged += PowerChanged;
        Microsoft.Win32.SystemEvents.SessionEnding += SessionEnding;
      }
      FormClosed += delegate {
        captureTimer.Dispose();
        interactionCaptureTimer.Dispose();
        if (runtime) {
          Microsoft.Win32.SystemEvents.SessionSwitch -= SessionChanged;
          Microsoft.Win32.SystemEvents.PowerModeChanged -= PowerChanged;
          Microsoft.Win32.SystemEvents.SessionEnding -= SessionEnding;
        }
      };
    }
    async void DoubleSelected(object s, EventArgs e) { await ConnectSelectedAsync(); }
    async void CaptureTick(object s, EventArgs e) { await CaptureOne(); }
    async void InteractionCaptureTick(object s, EventArgs e) {
      // This check comes before capture, so once the clock passes interactionCaptureUntil the next
      // tick stops the timer without capturing.
      if (CaptureClock() > interactionCaptureUntil) { interactionCaptureTimer.Stop(); return; }
      await CaptureOne();
    }
    async Task OfferViewerFiles(string epoch, string[] paths) {
      DateTime deadline = DateTime.UtcNow.AddSeconds(10);
      while (clipboardTickBusy && DateTime.UtcNow < deadline) await Task.Delay(25);
      // After up to 10 seconds of 25 ms polls, a tick that is still busy or a lost control epoch
      // throws instead of replacing the clipboard.
      if (clipboardTickBusy || ClipboardBusy || viewer == null || !viewer.HasClipboardControl(epoch)) throw new IOException("A transfer is running or control has ended.");
      fileClipboard.SetFiles(paths);
      viewerClipboardWatch.Reset(epoch, fileClipboard.Sequence);
      await SendFilesFromClipboard(paths, epoch, false, null);
    }
    async Task OfferCapturedDrag(string[] paths, TextClipboardPacket packet, string offer, RemoteFileDragTarget target) {
      // The capturingDragFiles flag rejects a second call while one runs. The finally block clears
      // it on every exit.
      if (capturingDragFiles) return;
      capturingDragFiles = true;
      try {
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);
        while (clipboardTickBusy && DateTime.UtcNow < deadline) await Task.Delay(25);
        // This returns without sending if the drag target was replaced or disposed during the
        // wait.
        if (clipboardTickBusy || ClipboardBusy || remoteFileDragTarget != target || target.IsDisposed || !TextClipboardAllowed(packet)) return;
        fileClipboard.SetFiles(paths);
        hostClipboardWatch.Reset(packet.epoch, fileClipboard.Sequence);
        await SendFilesFromClipboard(paths, packet.epoch, true, offer);
      } catch (Exception ex) {
        ClipboardMessage("Drag: " + ex.Message);
        SessionLog.Failure("drag selection failed", ex, "host file offer");
      } finally {
        capturingDragFiles = false;
      }
    }
    async Task<Action> StartRemoteFileDrag(string epoch, Func<Task> pulse, Func<bool> keepGoing) {
      if (ClipboardBusy || viewer == null || !viewer.HasClipboardControl(epoch)) throw new IOException("File dragging requires active control.");
      string offer = NewClipboardID();
      try {
        await SendFileNotice(new FileNotice { action = "drag-start", offer = offer }, epoch, false);
        // A false keepGoing means the drag was abandoned, so null is returned instead of an
        // Action.
        if (!keepGoing()) return null;
        await pulse();
        DateTime deadline = DateTime.UtcNow.AddSeconds(6);
        while (keepGoing() && DateTime.UtcNow < deadline) {
          DeferredDestination destination = deferredDestination;
          // Only a viewer-side destination with the same epoch and offer id counts. It is polled
          // every 25 ms for up to 6 seconds.
          if (destination != null && !destination.Scope.host && destination.Scope.epoch == epoch && destination.Notice.offer == offer && DeferredAllowed(destination)) return GetCopiedFileDrag();
          await Task.Delay(25);
        }
        if (!keepGoing()) return null;
        throw new IOException("No dragged files were received. Update both PCs, then drag a file from Explorer or the remote desktop.");
      } finally {
        // This runs on success, cancellation and exceptions alike. It is not awaited, so the
        // caller is not delayed.
        Task ending = EndRemoteDragAfterCancel(offer, epoch);
      }
    }
    async Task EndRemoteDragAfterCancel(string offer, string epoch) {
      if (String.IsNullOrEmpty(offer)) return;
      try {
        DateTime deadline = DateTime.UtcNow.AddSeconds(8);
        while (viewer != null && viewer.RemoteDragPending && DateTime.UtcNow < deadline) await Task.Delay(25);
        if (viewer == null || !viewer.HasClipboardControl(epoch)) return;
        await SendFileNotice(new FileNotice { action = "drag-end", offer = offer }, epoch, false);
      } catch (Exception ex) {
        SessionLog.Failure("file drag target cleanup failed", ex, "end target");
      }
    }
  }
}
