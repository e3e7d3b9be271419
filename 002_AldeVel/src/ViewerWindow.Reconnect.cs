/*
 * Handles the viewer window's reconnect flow, dropping local files onto the remote picture, and
 * cancelling or nudging a remote file drag, and holds small fake and check helper classes that
 * count calls and record results. RetryConnection waits for frame pulling and reading to stop,
 * clears per-session control state, awaits the Reconnect delegate and displays the returned info.
 * DropFiles queues a click at the mapped drop point, flushes input, then offers the files and
 * pastes them under the same control epoch. The send paths share the inputBusy flag, waiting on it
 * before sending, and check ended after each await.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Win32;
#pragma warning disable 0162
#pragma warning disable 0219
#pragma warning disable 0414
#pragma warning disable 0168

namespace AldeVel 
{
public sealed partial class ViewerWindow : Form {
  private sealed partial class QualityChoiceClick
  {
    public ViewerWindow window;
    public int index;
    public async void OnClick(object s, EventArgs e)
    {
      // Clicks are ignored while the selector is disabled, so the selection and committed quality
      // stay unchanged.
      if (!window.qualityChoice.Enabled) return;
      window.qualityChoice.SelectedIndex = index;
      await window.CommitPictureQuality();
    }
  }

  private sealed class DisconnectCardLayout
  {
    public TableLayoutPanel card;
    public ViewerWindow window;

    public void OnResize(object s, EventArgs e)
    {
      // Width is the panel width minus a 40 px margin, clamped to 340..600; a 500 px panel gives
      // 460, a 1000 px panel gives 600.
      card.Width = Math.Min(600, Math.Max(340, window.disconnectPanel.Width - 40));
      // Centres the card, never placing it left of 0 or with its top above 40 px.
      card.Location = new Point(Math.Max(0, (window.disconnectPanel.Width - card.Width)/2), Math.Max(40, (window.disconnectPanel.Height - card.Height)/2));
    }
  }

  private async void ReconnectButtonClicked(object s, EventArgs e)
  {
    await RetryConnection();
  }

  private async Task RetryConnection()
  {
    // Blocks overlapping retries, retries after the window ended, and retries with no reconnect
    // delegate.
    if (reconnecting || ended || Reconnect == null) return;
    reconnecting = true;
    reconnectButton.Enabled = false;
    disconnectReason.Text = "Reconnecting to this PC...";
    try
    {
      // Polls every 25 ms until in-flight frame pulling and reading finish, so the reconnect does
      // not race them.
      while ((pulling || frameReading) && !ended)
        await Task.Delay(25);
      if (ended) return;
      // Clears the blocked epoch and messages left from the previous session.
      blockedEpoch = null;
      localControlFailure = false;
      controlMessage = "";
      clipboardMessage = "";
      ViewInfo info = await Reconnect();
      if (ended) return;
      ViewFrame frame = new ViewFrame();
      frame.info = info;
      Display(frame);
      // The timer restarts only for these three states; any other state or null info leaves it
      // stopped.
      if (info != null && (info.state == "Active" || info.state == "Waiting" || info.state == "Connecting")) timer.Start();
      if (CanControl()) picture.Focus();
    }
    catch(Exception ex)
    {
      if (!ended) ShowDisconnected(ex.Message);
    }
    finally
    {
      reconnecting = false;
      // The button comes back only when a reconnect delegate exists.
      if (!ended) reconnectButton.Enabled = !(Reconnect == null);
    }
  }

  private sealed class CheckCounter
  {
    public int count;

    /// <summary>
    /// Throws on the first failed check, so count holds only the checks that passed before it.
    /// </summary>
    public void Check(bool ok, string label)
    {
      if (!ok) throw new Exception(label);
      count++;
    }
  }

  private sealed class FakeReconnect
  {
    public CheckCounter checks;
    public int calls;
    public TaskCompletionSource<ViewInfo> completion;

    public Task<ViewInfo> Connect()
    {
      // Every call returns the same shared task, so callers stay pending until completion is set.
      this.calls++;
      return this.completion.Task;
    }
  }

  private async Task DropFiles(string[] paths, Point point)
  {
    Point remote;
    // Ignored while another drop runs, without control or an offer delegate, or when the point
    // does not map onto the remote screen.
    if (fileDropBusy || !CanControl() || DropFileOffer == null || !Map(point, false, out remote)) return;
    fileDropBusy = true;
    // Captured once so later checks notice if control changed during the awaits.
    string epoch = controlEpoch;
    try
    {
      Activate();
      picture.Focus();
      picture.ForwardKeys = true;
      InputEvent release = new InputEvent();
      release.kind = "release";
      // A release clears held input before the left press and lift at the drop point.
      Queue(release);
      InputEvent press = new InputEvent();
      press.kind = "button";
      press.button = 1;
      press.down = true;
      press.x = remote.X;
      press.y = remote.Y;
      Queue(press);
      InputEvent lift = new InputEvent();
      lift.kind = "button";
      lift.button = 1;
      lift.down = false;
      lift.x = remote.X;
      lift.y = remote.Y;
      Queue(lift);
      // Read before the click is sent so PasteStagedClipboard can tell whether the destination
      // changed since.
      long revision = ClipboardDestinationRevision;
      while (inputBusy && !ended)
        await Task.Delay(10);
      await SendInput();
      if (!HasClipboardControl(epoch)) throw new IOException("Control ended. Reconnect before dropping files.");
      await DropFileOffer(epoch, paths);
      if (!PasteStagedClipboard(epoch, revision)) throw new IOException("The destination changed. Choose the remote folder and paste to complete the copy.");
      ClipboardMessage("Copying to the open remote folder. File transfers shows progress and Cancel.");
    }
    finally
    {
      // Clears the busy flag even when an IOException propagates to the caller.
      fileDropBusy = false;
    }
  }

  private sealed class CheckLog
  {
    public int count;
    public List<string> lines;

    public void Check(bool ok, string name)
    {
      if (!ok) throw new Exception(name);
      this.count++;
      this.lines.Add(name);
    }
  }

  private sealed class FakeDragSource
  {
    public CheckLog checks;
    public bool allowed;
    public FileCopyDrag source;
    public string file;
    public int fetched;

    public bool CanStart()
    {
      return this.allowed;
    }

    public bool CanDrop()
    {
      return this.allowed;
    }

    public Task<string[]> FetchFiles()
    {
      this.fetched++;
      return Task.FromResult<string[]>(new string[] {this.file});
    }

    public bool DroppedAndAllowed()
    {
      return this.source.Dropped && this.allowed;
    }
  }

  private sealed class FakeDropTarget
  {
    public FakeDragSource drag;
    public CheckLog checks;
    public List<InputEvent> inputs;
    public int offered;
    public TaskCompletionSource<bool> ready;

    public Task SendInputs(string epoch, InputEvent[] batch)
    {
      this.inputs.AddRange(batch);
      return Task.FromResult<int>(0);
    }

    public Task Offer(string epoch, string[] paths)
    {
      this.offered++;
      return Task.FromResult<int>(0);
    }

    /// <summary>
    /// Returns the ready task, so the offer stays pending until the caller completes it.
    /// </summary>
    public Task OfferWhenReady(string epoch, string[] paths)
    {
      return this.ready.Task;
    }

    public Task OfferAgain(string epoch, string[] paths)
    {
      this.offered++;
      return Task.FromResult<int>(0);
    }
  }

  private async Task CancelRemoteDrag()
  {
    string epoch = remoteDragEpoch;
    if (!remoteDragPending) return;
    // Local queued input, held buttons and mouse capture are dropped before the remote side is
    // told.
    queued.Clear();
    mouseHeld.Clear();
    picture.Capture = false;
    picture.ForwardKeys = false;
    while (inputBusy && !ended)
      await Task.Delay(10);
    // Sends only if control is still held for the drag's epoch; inputBusy makes other senders wait
    // meanwhile.
    if (HasClipboardControl(epoch) && sendInputBatch != null)
    {
      inputBusy = true;
      try
      {
        InputEvent escapeDown = new InputEvent();
        escapeDown.kind = "key";
        escapeDown.key = 27;
        escapeDown.down = true;
        InputEvent escapeUp = new InputEvent();
        escapeUp.kind = "key";
        escapeUp.key = 27;
        InputEvent release = new InputEvent();
        release.kind = "release";
        await sendInputBatch(epoch, new InputEvent[] {escapeDown, escapeUp, release});
      }
      finally
      {
        inputBusy = false;
      }
    }
    // Cleared even when nothing could be sent.
    remoteDragPending = false;
  }

  private async Task NudgeRemoteDrag()
  {
    while (inputBusy && !ended)
      await Task.Delay(10);
    await SendInput();
    // Stops if control was lost, the drag was cancelled or the drag button is up.
    if (!HasClipboardControl(remoteDragEpoch) || dragCancelled || !FileDragButtonDown()) return;
    Point last = lastPoint;
    InputEvent move = new InputEvent();
    move.kind = "move";
    // Moves 128 right, or 128 left past 65400: X 100 becomes 228, X 65450 becomes 65322.
    move.x = last.X > 65400 ? last.X - 128 : last.X + 128;
    move.y = last.Y;
    Queue(move);
    await SendInput();
  }
}
}
