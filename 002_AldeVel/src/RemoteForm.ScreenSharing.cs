/*
 * Runs the sharing side of a screen session. A consent answer reaches AcceptScreen, which approves
 * the offer through the engine, stores the session id, capture bounds and a new captureEpoch, then
 * selects displays. Each CaptureAndPublish call encodes one frame off the UI thread and publishes
 * it only if those stored values still match. StopScreen clears local capture and prompts, then
 * asks the engine to stop; screenStopping makes overlapping stops send a single request.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel
{
  public sealed partial class RemoteForm : Form
  {
    async void Window_FormClosed(object s, FormClosedEventArgs e)
    {
      await StopHost();
    }
    async void StopSharingAfterClose(string reason)
    {
      // Clipboard and file transfers are cancelled before the screen is stopped.
      CancelClipboard();
      await CancelFile("");
      await StopScreen(reason);
    }
    async void ScreenConsentAccepted(ScreenInfo offer, Rectangle bounds)
    {
      // Cleared before awaiting, so StopScreen will not dismiss a prompt that has already been
      // answered.
      consent = null;
      await AcceptScreen(offer, bounds);
    }
    async void ScreenConsentDeclined(ScreenInfo offer)
    {
      consent = null;
      await DeclineScreen(offer.id);
    }
    async void StopScreenCapture()
    {
      await StopScreen("Screen sharing stopped.");
    }
    async System.Threading.Tasks.Task StopScreen(string message)
    {
      StopLocalCapture();
      if (consent != null) { consent.Dismiss(); consent = null; }
      if (quickConsent != null) { quickConsent.Dismiss(); quickConsent = null; }
      screenStatus.Text = message;
      SessionLog.Write("sharing stopped", message);
      // Local cleanup and the status text always run; only the engine request is skipped when a
      // stop is already in flight, there is no engine, or the window is closing.
      if (screenStopping || engine == null || closing) return;
      screenStopping = true;
      try
      {
        Snapshot next = await engine.Call<Snapshot>(new { command = "screen-stop" });
        // The window can close during the await, so rendering is skipped then.
        if (closing) return;
        Render(next);
        result.Text = message;
      }
      catch (Exception exception) { ShowError(exception.Message); }
      finally { screenStopping = false; }
    }
    async System.Threading.Tasks.Task DeclineScreen(string id)
    {
      if (engine != null && !closing)
        try
        {
          Snapshot next = await engine.Call<Snapshot>(new { command = "screen-deny", id });
          if (!closing) Render(next);
        }
        catch (Exception exception) { ShowError(exception.Message); }
    }
    async System.Threading.Tasks.Task AcceptScreen(ScreenInfo offer, Rectangle bounds)
    {
      // Empty bounds mean all screens, captured through the primary screen's rectangle.
      bool all = bounds.IsEmpty;
      if (all) bounds = Screen.PrimaryScreen.Bounds;
      while (busy && !closing) await Task.Delay(50);
      if (closing || screenStopping) return;
      await Action(async delegate()
      {
        if (!ScreenGrab.Available()) throw new System.IO.IOException("Unlock the normal Windows desktop before accepting screen viewing.");
        // Incrementing the epoch invalidates captures started under an earlier approval.
        int epoch = ++captureEpoch;
        sessionBlocked = false;
        approvedID = offer.id;
        captureBounds = bounds;
        try
        {
          Snapshot next = await engine.Call<Snapshot>(new { command = "screen-approve", id = offer.id });
          // Another accept or stop during the await, or a blocked session, leaves this approval
          // stale, so it is withdrawn.
          if (epoch != captureEpoch || sessionBlocked)
          {
            await engine.Call<Snapshot>(new { command = "screen-stop" });
            return;
          }
          await SelectSessionDisplays(all, bounds);
          Render(next);
        }
        catch
        {
          // Local capture is torn down before the error is rethrown to Action.
          StopLocalCapture();
          throw;
        }
      });
    }
    async System.Threading.Tasks.Task CaptureAndPublish()
    {
      if (displaySwitchBusy || captureBusy || approvedID == null || closing || sessionBlocked) return;
      // Throttles capture; the required spacing is computed from the previous frame's byte count.
      if (CaptureClock() - lastCaptureTick < CaptureSpacing(lastCaptureBytes)) return;
      lastCaptureTick = CaptureClock();
      captureBusy = true;
      // These copies keep the background encode on one consistent session, bounds and quality even
      // if the fields change meanwhile.
      string session = approvedID;
      int epoch = captureEpoch;
      Rectangle bounds = captureBounds;
      string quality = current != null && current.sharing != null ? current.sharing.quality : "high";
      ScreenTileEncoder encoder = tileEncoder;
      Func<CapturedFrame> encode = delegate() { return encoder.Capture(bounds, quality); };
      string failure = null;
      try
      {
        if (!SharedDisplayExists()) throw new IOException("The display layout changed. Request a new screen session.");
        CapturedFrame frame = await System.Threading.Tasks.Task.Run<CapturedFrame>(encode);
        // Drops the frame if the session was replaced or blocked while encoding.
        if (closing || sessionBlocked || approvedID != session || epoch != captureEpoch) return;
        lastCaptureBytes = frame.Bytes.Length;
        await engine.PublishFrame(session, frame);
      }
      catch (Exception exception) { failure = exception.Message; }
      finally { captureBusy = false; }
      // A failure stops sharing only while the epoch is unchanged, so a superseded capture cannot
      // end a newer session.
      if (failure != null && !closing && epoch == captureEpoch)
        await StopScreen(failure);
    }
    // The plain consent prompt answers with the chosen display; the primary display shares all screens.
    async System.Threading.Tasks.Task AcceptConsent(string id, Rectangle? requested)
    {
      ScreenInfo offer = current == null ? null : current.pending;
      if (offer == null || offer.id != id) { ShowError("That screen-view request is no longer waiting."); return; }
      await AcceptScreen(offer, requested ?? Rectangle.Empty);
    }
    int hostInteractionAt, captureFlight;
    // The shared screen stops with the window: the sharing PC no longer serves frames or input.
    System.Threading.Tasks.Task StopHost() { return StopScreen("Screen sharing stopped."); }
    void LogException(Exception error) { SessionLog.Write("unexpected failure", error); }
    /// <summary>
    /// Timeouts and cancellations count as transient errors.
    /// </summary>
    static bool IsTransient(Exception error) { return error is TimeoutException || error is OperationCanceledException; }
    static string ToBase64(Bitmap image)
    {
      using (MemoryStream buffer = new MemoryStream()) { image.Save(buffer, System.Drawing.Imaging.ImageFormat.Jpeg); return Convert.ToBase64String(buffer.ToArray()); }
    }
  }
}
