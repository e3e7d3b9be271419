/*
 * Fetches the newest view frame from the engine, decodes it on a worker task and shows it on the
 * UI thread, and also runs the remote file drag handoff, control requests with the final release
 * batch, and Mono workarounds. FetchNewestFrame passes each read frame to OfferNewestFrame, then
 * RenderNewestFrame drains waitingFrame. Both capture frameGeneration before awaiting and drop
 * their result if it has changed or the window has ended. The frameReading and pulling flags keep
 * each of the two from running twice at once.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel {

public sealed partial class ViewerWindow:Form{
async Task FileDrag(){
if(fileDragBusy || !CanControl())return; // start only one active drag
fileDragBusy=true;
remoteDragPending=true;
remoteDragCancelTask=null;dragCancelled=false;remoteDragEpoch=controlEpoch; // supersede any old drag
// The predicate passed to RequestFileDrag stays true only while the drag button is held, this drag
// is still busy and nothing has cancelled it.
try{ClipboardMessage("Keep holding the mouse button while the files are prepared...");Action complete=await RequestFileDrag(remoteDragEpoch,PulseRemoteDrag,()=>FileDragButtonDown() && fileDragBusy && !dragCancelled);
await CancelRemoteFileDrag();
// These checks run again after the awaits, because the button may have been released or control
// may have moved to another epoch while the files were prepared.
if(complete==null || dragCancelled || !FileDragButtonDown() || !HasClipboardControl(remoteDragEpoch))throw new IOException("File drag cancelled. Try again and keep the mouse button held until the copy cursor appears.");
complete(); // no further awaited work starts after this final check
}catch(Exception ex){
ClipboardMessage("Drag: "+ex.Message);
SessionLog.Failure("direct file drag failed",ex,"handoff");
}
// The remote drag is cancelled a second time here so that a thrown path also releases it; a
// cleanup failure is logged on its own, and the finally clears the flags and mouse capture
// whatever happens.
try{await CancelRemoteFileDrag();}catch(Exception ex){SessionLog.Failure("direct file drag cleanup failed",ex,"input release");}
finally{remoteDragPending=false;fileDragBusy=false;picture.Capture=false;}
}
async Task FetchNewestFrame(){
if(frameReading || ended)return;
frameReading=true;int generation=frameGeneration;Exception failure=null;
try{
try{
double started=PerformanceTiming.Now();
// When ReadFrameOverride is set, it replaces the engine read entirely.
BinaryViewFrame frame=await (ReadFrameOverride!=null?ReadFrameOverride(sequence):engine.ReadViewFrame(sequence));
if(!ended && generation==frameGeneration){PerformanceTiming.Record("local-frame-read",PerformanceTiming.Now()-started);frame.ReceivedAt=PerformanceTiming.Now();OfferNewestFrame(frame);}
}catch(Exception ex){failure=ex;}
if(failure!=null && !ended && generation==frameGeneration)await FailFrameRead(failure);
}finally{frameReading=false;}
if(!ended)await RenderNewestFrame();
}
/// <summary>
/// Stops the timer, shows the disconnected state and asks the engine to stop the view; any error
/// from that stop call is ignored.
/// </summary>
async Task FailFrameRead(Exception ex){
timer.Stop();ShowDisconnected(ex.Message);SessionLog.Write("viewer ended",ex.Message);
if(engine==null)return;
try{await engine.Call<ViewInfo>(new Request<string>("view-stop"));}catch{}
}
async Task PumpFrames(){
if(ended)return;
// The fetch is not awaited, so rendering goes ahead with whatever frame is already waiting.
if(!frameReading)_=FetchNewestFrame();
await RenderNewestFrame();
}
async Task RenderNewestFrame(){
if(pulling || ended || waitingFrame==null)return;
pulling=true;int generation=frameGeneration;Exception failure=null;
try{
try{
// At most two passes: if a newer pixel frame arrives while the first is decoding, one more pass
// decodes that frame instead.
for(int skipped=0;skipped<2;skipped++){
BinaryViewFrame raw=waitingFrame;waitingFrame=null;
if(raw==null)break;
Bitmap bitmap=null;DecodedTiles tiles=null;
try{
// Only frames with pixels and a sequence above the current one are decoded; others go to Display
// with info only. Example: with sequence 10, frame 11 is decoded and frame 10 is not.
if(FrameHasPixels(raw) && raw.Info.sequence>sequence){
if(BeforeDecodeOverride!=null)await BeforeDecodeOverride(raw);
// Returning here still runs the finally, which disposes anything already decoded.
if(ended || generation!=frameGeneration)return;
if(raw.ReceivedAt>0d)PerformanceTiming.Record("viewer-wait-before-decode",PerformanceTiming.Now()-raw.ReceivedAt);
double dispatchAt=PerformanceTiming.Now();
if(raw.Info.tiles!=null)tiles=await Task.Run(()=>{PerformanceTiming.Record("decode-worker-queue",PerformanceTiming.Now()-dispatchAt);double started=PerformanceTiming.Now();DecodedTiles decoded=DecodedTiles.Decode(raw.Info.tiles,raw.Bytes,raw.Info.width,raw.Info.height);PerformanceTiming.Record("tile-decode",PerformanceTiming.Now()-started);return decoded;});
else bitmap=await Task.Run(()=>{PerformanceTiming.Record("decode-worker-queue",PerformanceTiming.Now()-dispatchAt);double started=PerformanceTiming.Now();Bitmap decoded=ScreenGrab.Decode(raw.Bytes,raw.Info.width,raw.Info.height);PerformanceTiming.Record("jpeg-decode",PerformanceTiming.Now()-started);return decoded;});
}
if(ended || generation!=frameGeneration)return;
// A waiting non-Active frame takes priority: it is shown as info only, and the frame just decoded
// is dropped and disposed.
if(waitingFrame!=null && waitingFrame.Info.state!="Active"){BinaryViewFrame stateChange=waitingFrame;waitingFrame=null;Display(new ViewFrame{info=stateChange.Info});return;}
// Example: frame 11 is decoded on the first pass while frame 12 with pixels is waiting, so 11 is
// skipped and 12 is decoded instead. On the second pass nothing is skipped.
if(skipped==0 && waitingFrame!=null && FrameHasPixels(waitingFrame) && waitingFrame.Info.sequence>raw.Info.sequence)continue;
// An Active frame older than the shown sequence is dropped; on the second pass this continue ends
// the loop.
if(raw.Info.state=="Active" && raw.Info.sequence<sequence)continue;
double applied=PerformanceTiming.Now();
if(tiles!=null)DisplayTiles(raw.Info,tiles);
Display(new ViewFrame{info=raw.Info},bitmap);
// Clearing the local hands the bitmap to Display so the finally does not dispose it; tiles are
// still disposed there after DisplayTiles.
bitmap=null;
if(FrameHasPixels(raw)){PerformanceTiming.Record("bitmap-apply-and-ui-update",PerformanceTiming.Now()-applied);if(raw.ReceivedAt>0d)PerformanceTiming.Record("local-receive-to-ui-update",PerformanceTiming.Now()-raw.ReceivedAt);}
break;
}finally{if(bitmap!=null)bitmap.Dispose();if(tiles!=null)tiles.Dispose();}
}
}catch(Exception ex){failure=ex;}
if(failure!=null && !ended && generation==frameGeneration)await FailFrameRead(failure);
}finally{pulling=false;}
// If a frame arrived during rendering, another pass is queued on the UI thread.
// InvalidOperationException from BeginInvoke, which can occur once the window is closing, is
// ignored.
if(!ended && waitingFrame!=null && IsHandleCreated){
try{BeginInvoke(new Action(async()=>await RenderNewestFrame()));}catch(InvalidOperationException){}
}
}

// Members the window's fragments share: control requests and the final release, the frame pump's
// helpers, and the view menu of the window built as a child view.
readonly ContextMenuStrip viewMenu=new ContextMenuStrip(),overlayControls=new ContextMenuStrip();
ToolStripMenuItem takeControl,releaseControl,forceStopControl;
Point startPoint;Rectangle normalBounds;bool restorePending,exitFullScreenOnClose,allowFullScreenClose;
int processed;
internal new int DeviceDpi{get{return ScreenDpi.Of(this);}}
// Mono mends: its ContextMenuStrip.Show(control, point) leaves SourceControl empty, and its DrawToBitmap paints
// only the form's background; there the shown window is read back from the screen instead.
static readonly bool mono=Type.GetType("Mono.Runtime")!=null;
static void MonoMenuSource(ContextMenuStrip menu,Control source){
// Sets the menu's source control by reflection through a non-public method, and only on Mono.
if(mono)typeof(ContextMenuStrip).GetMethod("SetSourceControl",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(menu,new object[]{source});
}
// Mono does not report a maximized window as such; the state this window asked for stands in.
FormWindowState requestedState;
internal new FormWindowState WindowState{get{return mono?requestedState:base.WindowState;}set{requestedState=value;base.WindowState=value;}}
internal new void DrawToBitmap(Bitmap bitmap,Rectangle target){
if(!mono){base.DrawToBitmap(bitmap,target);return;}
// Update and DoEvents let the window finish painting before its screen area, starting at the
// window's top-left, is copied into the bitmap.
Update();Application.DoEvents();
using(Graphics graphics=Graphics.FromImage(bitmap))graphics.CopyFromScreen(Left,Top,target.X,target.Y,target.Size);
}
// The window hands its input pipeline off once it has ended; late callbacks then leave it alone.
int handedOff{get{return ended?1:0;}}

/// <summary>
/// Returns null when there is no engine, a request is already running, or the call fails. On
/// success it clears blockedEpoch and marks control as pending, and a missing control field becomes
/// an empty ControlInfo.
/// </summary>
async Task<ControlInfo> RequestControl(){
if(engine==null||controlBusy)return null;
controlBusy=true;localControlFailure=false;controlMessage="";SessionLog.Write("control requested","");UpdateControlButtons();
try{ViewInfo info=await engine.Call<ViewInfo>(new{command="view-control-request"});blockedEpoch=null;controlPending=true;UpdatePermission();return info.control??new ControlInfo();}
catch(Exception ex){localControlFailure=true;controlMessage=ex.Message;status.Text=controlMessage;SessionLog.Write("control request failed",controlMessage);return null;}
finally{controlBusy=false;UpdateControlButtons();}
}
Task RequestControlStart(){return RequestControl();}
Task ForceStopRemoteControl(){return StopRemoteControl();}
// Sends the last input of a control grant (the release), then ends the grant with the helper.
async Task SendFinalBatch(string epoch,InputEvent final,Action done){
// Waits in 10 ms steps until no input batch is in flight, so the release is not interleaved with
// one. A null epoch skips the input send but still stops control, and done always runs.
try{
while(inputBusy&&!ended)await Task.Delay(10);
if(epoch!=null&&sendInputBatch!=null)await sendInputBatch(epoch,new[]{final});
if(engine!=null)await engine.Call<ViewInfo>(new{command="view-control-stop",reason=controlMessage});
}catch(Exception ex){if(!ended)status.Text=ex.Message;SessionLog.Write("viewer stop control failed",ex);}
finally{done();}
}
/// <summary>
/// Rewinding sequence when since is smaller lets frames from that point pass the
/// newer-than-sequence check again.
/// </summary>
void RequestNext(long since,int width=0){if(since<sequence)sequence=since;var ignored=PumpFrames();}
static bool EditingControl(Control control){return control is TextBoxBase||control is ComboBox;}
void ToggleFit(){picture.ActualSize=!picture.ActualSize;}
void BeginBrowserSend(){if(SendFile!=null)SendFile();}
void OpenTransferView(){if(OpenTransfers!=null)OpenTransfers();}
void ReceiveFile(){ShowViewerInformation("Receive a file","Files are sent from the other PC. They appear in File transfers here, where you choose where to save them.");}
void CopyRemoteImage(){if(picture.Image!=null)Clipboard.SetImage(picture.Image);}
/// <summary>
/// Leaves full screen whatever exiting is, and returns exiting as the task result.
/// </summary>
Task RestoreFullScreen(bool exiting){SetFullScreen(false);return Task.FromResult(exiting);}
Task Disconnect(Action back){Close();if(back!=null)back();return Task.FromResult(true);}
void IncludeTitleBar(){FormBorderStyle=FormBorderStyle.Sizable;ControlBox=true;}

}
}
