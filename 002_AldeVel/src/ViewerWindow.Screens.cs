/*
 * Builds the viewer window's interface and lets the user list and switch remote displays. The
 * constructor creates the picture box, the status bar, a 15-second refresh timer, and the view and
 * overlay menus, including items for files, sizing, control, shortcuts and screens. It also wires
 * the closing path: leaving full screen, releasing control, then invoking the closed callback.
 * ShowDisplaysAsync and SelectScreen query the engine and then poll it, with flags that block
 * overlapping runs. TestClipboardKeys drives a real window through the clipboard, staged-paste and
 * file-drop scenarios and reports each result to a caller-supplied check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

namespace AldeVel
{
    public sealed partial class ViewerWindow : Form
    {
        /// <summary>
        /// True only while the drag has not been cancelled, the drag button is still held and
        /// clipboard control is still owned for the epoch recorded when the remote drag began.
        /// </summary>
        private bool FileDragClear() { return !dragCancelled && FileDragButtonDown()
            && HasClipboardControl(remoteDragEpoch); }
        /// <summary>
        /// Reads the global mouse state, so the result does not depend on which control has
        /// capture.
        /// </summary>
        private static bool LeftButtonDown() { return (Control.MouseButtons&MouseButtons.Left)!=0; }
        /// <summary>
        /// Each scenario reports its result through check(passed, description), so the caller
        /// decides how failures are recorded.
        /// </summary>
        internal static void TestClipboardKeys(Action<bool,string> check)
        {
            // Passes a null engine, so every transfer, input and drop path the test reaches must
            // go through the stub delegates assigned below.
            using(var viewer=new ViewerWindow((Engine)null, null, null))
            using(var image=new Bitmap(96,54))
            {
                // A blank 96x54 bitmap is encoded and base64-wrapped so Display receives a frame
                // shaped like a real one, with control allowed under epoch "epoch".
                var encoded=ScreenGrab.Encode(image,"high");
                var info=new ViewInfo{state="Active",peer="Clipboard test",peerId="synthetic",width=96,height=54,
                    control=new ControlInfo{allowed=true,epoch="epoch"}};
                viewer.Display(new ViewFrame{info=info,image=Convert.ToBase64String(encoded.Bytes)});
                viewer.Show();
                viewer.picture.Focus();
                viewer.picture.ForwardKeys=true;
                // Pumps pending window messages so showing and focusing finish before key handling
                // is exercised.
                Application.DoEvents();
                int calls=0; string kind=null; string[] sent=null;
                // The stub counts calls and captures the kind and paths; Task.FromResult completes
                // synchronously, so assertions can follow immediately.
                viewer.ClipboardTransfer=(transferKind,epoch,paths)=>{ calls++; kind=transferKind; sent=paths; return Task.FromResult(0); };
                // Starts with no local clipboard files and nothing mirrored from the remote side.
                viewer.ReadClipboardFiles=()=>null;viewer.ClipboardReceived=()=>false;
                // 67 and 86 are the Keys codes for C and V; ClipboardKey returns true only when it
                // consumes the key.
                check(!viewer.ClipboardKey(67,true,Keys.Control)&&calls==0,
                    "Ctrl+C reaches the remote app; clipboard watching handles files and leaves text copying intact");
                check(!viewer.ClipboardKey(86,true,Keys.Control),"Without local files, Ctrl+V keeps its ordinary remote behavior");
                viewer.ReadClipboardFiles=()=>new[]{@"C:\synthetic.txt"};
                check(viewer.ClipboardKey(86,true,Keys.Control)&&calls==1&&kind=="paste"&&sent.Length==1,
                    "Ctrl+V with local files starts an upload");
                // A repeated key-down is still consumed but calls stays at 1, and the matching
                // key-up is consumed as well.
                check(viewer.ClipboardKey(86,true,Keys.Control)&&calls==1&&viewer.ClipboardKey(86,false,Keys.None),
                    "Paste key repeats and key-up do not start duplicate transfers");
                viewer.ClipboardReceived=()=>true;
                check(!viewer.ClipboardKey(86,true,Keys.Control),"Already mirrored remote files are pasted without an echo upload");
                viewer.ClipboardReceived=()=>false;
                check(!viewer.ClipboardKey(86,true,Keys.Shift|Keys.Control)&&!viewer.ClipboardKey(86,true,Keys.Alt),
                    "Other modified shortcuts pass through unchanged");
                // Queues a press and a release of button 1 to prove that pending clicks are
                // flushed before the clipboard transfer starts.
                var ordered=new List<string>();
                viewer.queued.Clear();
                viewer.queued.Add(new InputEvent{kind="button",button=1,down=true});
                viewer.queued.Add(new InputEvent{kind="button",button=1});
                viewer.sendInputBatch=(inputEpoch,events)=>
                {
                    // Records a "release" marker after every event whose down flag is false, so
                    // the expected order also checks press and release states.
                    foreach(var e in events){ ordered.Add(e.kind); if(!e.down) ordered.Add("release"); }
                    return Task.FromResult(0);
                };
                viewer.ClipboardTransfer=(transferKind,epoch,paths)=>
                {
                    ordered.Add("clipboard");return Task.FromResult(0);
                };
                // Both stubs complete synchronously, so the returned task is expected to be
                // complete already.
                var start=viewer.StartClipboardShortcut("paste","epoch",new[]{@"C:\synthetic.txt"});
                check(start.IsCompleted&&ordered.SequenceEqual(new[]{"button","button","release","clipboard"}),
                    "Selecting the destination is delivered before paste; pending clicks are never discarded");
                // The test expects that queueing a click after this point makes the captured
                // revision stale.
                long revision=viewer.ClipboardDestinationRevision;
                viewer.Queue(new InputEvent{kind="button",button=1,down=true});
                check(!viewer.PasteStagedClipboard("epoch",revision),
                    "A click during a staged transfer prevents delayed paste into a changed destination");
                check(viewer.PasteStagedClipboard("epoch",viewer.ClipboardDestinationRevision),
                    "An unchanged focused destination accepts a staged paste");
                int offered=0; viewer.DropFileOffer=(epoch,paths)=>{ offered++; return Task.FromResult(0); };
                Point center=viewer.picture.PointToScreen(new Point(viewer.picture.Width/2,viewer.picture.Height/2));
                // OnDragDrop is protected, so it is invoked through reflection with a file-drop
                // payload at the picture's screen centre.
                typeof(Control).GetMethod("OnDragDrop",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(viewer.picture,
                    new object[]{new DragEventArgs(new DataObject(DataFormats.FileDrop,new[]{@"C:\synthetic.txt"}),0,center.X,center.Y,DragDropEffects.Copy,DragDropEffects.None)});
                // Pumps messages for at most 400 rounds of 5 ms (about 2 s) until an offer has
                // arrived and fileDropBusy has cleared.
                for(int i=0;i<400&&(offered==0||viewer.fileDropBusy);i++){ Application.DoEvents(); Thread.Sleep(5); }
                check(offered==1,"Files dropped on the picture are offered to the remote PC");
                // Clearing controlEpoch removes control permission, so Ctrl+V must neither be
                // consumed nor start a transfer.
                viewer.controlEpoch=null;
                check(!viewer.ClipboardKey(86,true,Keys.Control)&&calls==1,
                    "No clipboard transfer starts without control permission");
            }
        }

        /// <summary>
        /// Only the closed callback is stored; back is captured by the overlay's disconnect item,
        /// and closed runs from FormClosed.
        /// </summary>
        public ViewerWindow(Control parent,Action back,Action closed)
        {
            this.closed=closed;
            Text="AldeVel"; BackColor=AppTheme.WindowBackground; ForeColor=AppTheme.Text;
            KeyPreview=true;
            picture=new RemotePictureBox(overlayControls,viewMenu){Dock=DockStyle.Fill};
            picture.BackColor=AppTheme.Connection;
            picture.Cursor=SystemInformation.HighContrast?Cursors.Cross:Cursors.Default;
            status=new Label{Dock=DockStyle.Left,Width=620,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(16,0,0,0),ForeColor=AppTheme.Text};
            // Every 15 s, if viewing is active, requests the frame after the current sequence and
            // passes the current bitmap width, or 0 when no bitmap is shown.
            timer=new System.Windows.Forms.Timer{Interval=15000};
            timer.Tick+=delegate
            {
                if(viewActive)
                {
                    int width=(picture.Image as Bitmap)==null?0:((Bitmap)picture.Image).Width;
                    RequestNext(sequence+1,width);
                }
            };
            // Setting ended first lets pending async handlers that check it stop touching the
            // window.
            FormClosed+=delegate{ended=true;if(responsivenessTimer!=null)responsivenessTimer.Dispose();timer.Stop();timer.Dispose();ClearImage();if(this.closed!=null)this.closed();};
            Load+=delegate{timer.Start();StartResponsivenessProbe();};
            // KeyPreview lets the form see Ctrl+F before the picture forwards it; SuppressKeyPress
            // keeps the key from reaching the remote side, except when a text-editing control is
            // active.
            KeyDown+=delegate(object s,KeyEventArgs e){if(!EditingControl(ActiveControl)&&e.KeyCode==Keys.F&&e.Modifiers==Keys.Control){ToggleFit();e.Handled=e.SuppressKeyPress=true;}};

            startPoint=new Point(0,0);
            // Declared before the Opening handler captures them and assigned at the Fit and
            // Actual-size items, which exist before the menu can open.
            ToolStripMenuItem fit=null,actual=null;
            viewMenu.Opening+=delegate
            {
                fit.Checked=!picture.ActualSize;
                actual.Checked=picture.ActualSize;
            };
            viewMenu.Items.Add(new ToolStripSeparator());
            var files=new ToolStripMenuItem("Files");
            var browseSend=new ToolStripMenuItem("Send file to remote PC…",null,delegate{BeginBrowserSend();});
            files.DropDownItems.Add(browseSend);
            var sendPath=new ToolStripMenuItem("Send by path to remote PC…",null,delegate{SendFile();});
            files.DropDownItems.Add(sendPath);
            sessionSend=(ToolStripMenuItem)files.DropDownItems.Add("Send file or browse transfers…");
            sessionSend.Click+=delegate{OpenTransferView();};
            var receive=files.DropDownItems.Add("Receive remote file by path…");
            receive.Click+=delegate{ReceiveFile();};
            // Opening Files first releases any input the viewer holds; DropDownItems[1] is the
            // send-by-path item, enabled only when OpenTransfers is set.
            files.DropDownOpening+=delegate
            {
                ReleaseViewerInput();
                sessionSend.Enabled=viewerSendFile.Enabled;
                files.DropDownItems[1].Enabled=OpenTransfers!=null;
            };
            viewMenu.Items.Add(files);
            viewMenu.Items.Add(new ToolStripSeparator());
            fullScreenScreens.Click+=async delegate{await ShowScreens(fullScreenScreens);};
            screensButton.Click+=async delegate{await ShowScreens(screensButton);};
            viewMenu.Items.Add(new ToolStripSeparator());
            // Both size modes request a fresh frame with sequence 0 after switching.
            fit=new ToolStripMenuItem("Fit to screen",null,delegate{picture.ActualSize=false;RequestNext(0);}){AutoToolTip=true};
            viewMenu.Items.Add(fit);
            actual=new ToolStripMenuItem("Actual size (Ctrl+F)",null,delegate{picture.ActualSize=true;RequestNext(0);}){AutoToolTip=true};
            viewMenu.Items.Add(actual);
            takeControl=new ToolStripMenuItem("Take control",null,async delegate{await RequestControlStart();}){Enabled=false,AutoToolTip=true};
            viewMenu.Items.Add(takeControl);
            releaseControl=new ToolStripMenuItem("Release control",null,async delegate{await StopRemoteControl("Remote control released.");}){Enabled=false,AutoToolTip=true};
            viewMenu.Items.Add(releaseControl);
            forceStopControl=new ToolStripMenuItem(null,null,async delegate{await ForceStopRemoteControl();}){Enabled=false,Visible=false,ForeColor=AppTheme.Error,AutoToolTip=true};
            var shortcuts=new ToolStripMenuItem("Keyboard shortcuts");
            for(int index=0;index<shortcutNames.Length;++index)
            {
                // Copies the loop index because each closure would otherwise share the single loop
                // variable.
                int choice=index;
                shortcuts.DropDownItems.Add(shortcutNames[index],null,delegate
                {
                    // Captures the epoch at click time; the deferred send is dropped if the window
                    // was disposed or control changed before the message loop ran it.
                    string epoch=controlEpoch; BeginInvoke(new Action(delegate
                    { if(!IsDisposed&&epoch==controlEpoch) SendShortcut(choice); }));
                });
            }
            viewMenu.Items.Add(shortcuts);
            viewMenu.Items.Add(new ToolStripSeparator());
            viewMenu.Items.Add(new ToolStripMenuItem("Secure Attention Sequence (Ctrl+Alt+Delete)",null,delegate
            { string epoch=controlEpoch; BeginInvoke(new Action(delegate
              { if(!IsDisposed&&epoch==controlEpoch) SendSecureAttention(); })); }){AutoToolTip=true});
            var copyImage=new ToolStripMenuItem("Copy remote screen image") { AutoToolTip=true };
            copyImage.Click+=delegate{CopyRemoteImage();};viewMenu.Items.Add(copyImage);
            overlayControls.Items.Add(new ToolStripMenuItem("Exit full screen",null,async delegate{await RestoreFullScreen(true);}){AutoToolTip=true});
            overlayControls.Items.Add(new ToolStripMenuItem("Disconnect and return",null,async delegate{await Disconnect(back);}){AutoToolTip=true});
            status.Padding=new Padding(12,0,0,0);status.AutoEllipsis=true;
            var controlBar=new Panel{Dock=DockStyle.Bottom,Height=38,BackColor=AppTheme.Background};
            // Draws a one-pixel border along the top of the bar, spanning only the status label's
            // width.
            controlBar.Paint+=delegate(object s,PaintEventArgs e){using(var pen=new Pen(AppTheme.Border)) e.Graphics.DrawLine(pen,0,0,status.Width,0);};
            status.ForeColor=controlBar.ForeColor=AppTheme.Text;
            controlBar.Controls.Add(status);Controls.Add(picture);Controls.Add(controlBar);
            // Handles three cases in order: a pending restore, an active full-screen view, and
            // control still held at exit.
            FormClosing+=async delegate(object s,FormClosingEventArgs e)
            {
                // A pending restore cancels the close, returns to the normal sizable window and
                // disconnects only if exitFullScreenOnClose was set.
                if(restorePending)
                {
                    bool exiting=exitFullScreenOnClose;
                    e.Cancel=true;
                    SetStyle(ControlStyles.Opaque|ControlStyles.ResizeRedraw|ControlStyles.DoubleBuffer,true);
                    UpdateStyles();FormBorderStyle=FormBorderStyle.Sizable;TopMost=false;MaximizeBox=true;
                    Bounds=normalBounds;WindowState=FormWindowState.Normal;
                    IncludeTitleBar();
                    restorePending=exitFullScreenOnClose=false;
                    if(exiting) await Disconnect(null);
                    return;
                }
                // In full screen, closing only leaves full screen and requests a fresh frame,
                // unless allowFullScreenClose is set.
                if(fullScreen&&!allowFullScreenClose)
                {
                    e.Cancel=true; if(viewActive) RequestNext(0);
                    SetStyle(ControlStyles.Opaque|ControlStyles.ResizeRedraw|ControlStyles.DoubleBuffer,true);
                    UpdateStyles();FormBorderStyle=FormBorderStyle.Sizable;TopMost=false;MaximizeBox=true;
                    Bounds=normalBounds;WindowState=FormWindowState.Normal;
                    IncludeTitleBar();
                    return;
                }
                // While control is held, the close is cancelled until control is released; Close
                // then re-enters this handler, which proceeds when ended is set or controlEpoch is
                // null.
                if(ended||controlEpoch==null) return;
                e.Cancel=true;
                await StopRemoteControl("Remote control released before exit.");
                Close();
            };
        }

        /// <summary>
        /// Only forwards to ShowDisplaysAsync.
        /// </summary>
        private Task ShowScreens(Control anchor)
        {
            return ShowDisplaysAsync(anchor);
        }

        /// <summary>
        /// The flags block overlapping runs: nothing happens while a list or a switch is in
        /// progress, without an engine, or after the window has ended.
        /// </summary>
        private async Task ShowDisplaysAsync(Control anchor)
        {
            if(engine==null||displaySelecting||displayListing||ended) return;
            ReleaseViewerInput();
            displayListing=true;
            try
            {
                DisplayList list=await engine.Call<DisplayList>(new { command="view-displays" });
                if(ended) return;
                screensMenu.Items.Clear();
                // A null displays array is treated as empty; the current display is checked, and
                // all items are disabled while a change is pending.
                foreach(RemoteDisplay display in list.displays??new RemoteDisplay[0])
                {
                    // Copies the id so each item's click handler selects its own display.
                    string id=display.id;
                    var item=new ToolStripMenuItem(MonitorCatalog.Label(display))
                    {
                        Checked=display.id==list.current,Enabled=!list.pending
                    };
                    item.Click+=async delegate{await SelectScreen(id);};
                    screensMenu.Items.Add(item);
                }
                // Adds a disabled hint when no display is listed, or when only one is.
                if(screensMenu.Items.Count==0) screensMenu.Items.Add(new ToolStripMenuItem("Screen selection is unavailable on this PC.") { Enabled=false });
                else if(screensMenu.Items.Count==1) screensMenu.Items.Add(new ToolStripMenuItem("One screen available. Access permissions can limit screens.") { Enabled=false });
                if(list.pending) screensMenu.Items.Add(new ToolStripMenuItem("A screen change is in progress.") { Enabled=false });
            }
            catch(Exception ex)
            {
                if(ended) return;
                screensMenu.Items.Clear();
                // On failure the menu shows the error message as a single disabled item and still
                // opens below.
                screensMenu.Items.Add(new ToolStripMenuItem(ex.Message) { Enabled=false });
            }
            finally { displayListing=false; }
            // Opens under the anchor's bottom-left corner after the listing flag has been cleared.
            if(!ended) screensMenu.Show(anchor,new Point(0,anchor.Height));
        }

        /// <summary>
        /// Flushes queued input, stops forwarding keys, requests the switch, then polls the engine
        /// until the switch is confirmed; a failure releases control.
        /// </summary>
        private async Task SelectScreen(string id)
        {
            if(displaySelecting||engine==null||ended) return;
            ReleaseViewerInput();
            await SendInput();
            // Events still queued after the flush are dropped so no input lands on the newly
            // selected display.
            displaySelecting=true;queued.Clear();picture.ForwardKeys=false;
            screensButton.Enabled=fullScreenScreens.Enabled=false;
            bool activeControlRestore=false;string error=null;
            try
            {
                DisplayList selected=null;
                while(inputBusy&&!ended) await Task.Delay(10);
                selected=await engine.Call<DisplayList>(new { command="view-display",id=id });
                // Confirmation needs all of: no pending change, current equal to id, the local
                // sequence at or past the reported one (for example 40 waits until it reaches 42),
                // and matching epochs with null treated as empty.
                DateTime deadline=DateTime.UtcNow.AddSeconds(15);
                while(!ended)
                {
                    if(!selected.pending&&selected.current==id&&sequence>=selected.sequence
                     &&(controlEpoch??"")==(selected.epoch??""))
                    { activeControlRestore=true;break; }
                    // After 15 s without confirmation, the thrown IOException becomes the error
                    // that releases control below.
                    if(DateTime.UtcNow>=deadline) throw new System.IO.IOException("The screen did not finish switching. Reconnect before using control.");
                    await Task.Delay(100);selected=await engine.Call<DisplayList>(new { command="view-displays" });
                }
            }
            catch(Exception ex){error=ex.Message;}
            finally
            {
                displaySelecting=false;
                if(!ended)
                {
                    // Screen buttons are re-enabled only if viewing is still active.
                    fullScreenScreens.Enabled=(screensButton.Enabled=viewActive);
                    UpdateControlButtons();
                    // Focus and key forwarding return only after a confirmed switch, and
                    // forwarding also requires CanControl.
                    if(activeControlRestore)
                    {
                        picture.Focus();
                        picture.ForwardKeys=CanControl();
                    }
                }
            }
            // Releases control because of the failure and leaves the error text in the status
            // label.
            if(error!=null&&!ended)
            {
                await StopRemoteControl("Screen switch failed: "+error);
                status.Text=error;
            }
        }
    }
}
