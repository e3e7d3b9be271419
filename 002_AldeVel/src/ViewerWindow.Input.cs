/*
 * Handles viewer-side input for a remote-control session: requesting control, draining queued
 * input events to the engine in batches, changing picture quality and running clipboard transfers.
 * The busy flags keep each async operation from overlapping itself. controlEpoch ties input sends
 * to the current control grant, so a replaced grant stops the sending loop.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace AldeVel{
public sealed partial class ViewerWindow:Form{
 async void PullClicked(object s,EventArgs e){
   await PumpFrames();
 }
 async void BeginControlRequest(object s,EventArgs e){
   if(engine==null||controlBusy)return;
   controlBusy=true;localControlFailure=false;controlMessage="";SessionLog.Write("control requested","");UpdateControlButtons();
   // blockedEpoch is cleared and controlPending set only after the engine accepts the request.
   try{await engine.Call<object>(new{command="view-control-request"});blockedEpoch=null;controlPending=true;UpdatePermission();}
   catch(Exception ex){localControlFailure=true;controlMessage=ex.Message;status.Text=controlMessage;SessionLog.Write("control request failed",controlMessage);}
   finally{controlBusy=false;UpdateControlButtons();}
 }
 async void StopRemoteControl(object s,EventArgs e){
   await StopRemoteControl(null);
 }
 async void HandleLocalClick(object s,EventArgs e){
   ConsumeLocalClick();
   await SendInput();
 }
 async Task SendInput(){
   if(inputBusy||sendInputBatch==null||!CanControl()||queued.Count==0)return;
   inputBusy=true;string epoch=controlEpoch;string failure=null;
   try{
     // Re-checked before every batch, so a revoked or replaced grant stops sending; unsent events
     // stay in the queue.
     while(CanControl()&&epoch==controlEpoch&&queued.Count>0){
// Batches hold up to 64 events, and a "sas" event is always sent alone: with a "sas" at index 5,
// the first batch is events 0–4 and the next batch is just the "sas".
int count=Math.Min(64,queued.Count);int firstSas=queued.FindIndex(e=>e.kind=="sas");
 if(firstSas==0)count=1;else if(firstSas>0)count=Math.Min(count,firstSas);
 var events=queued.GetRange(0,count).ToArray();
 queued.RemoveRange(0,count);
 await sendInputBatch(epoch,events);
     }
   }catch(Exception ex){failure=ex.Message;}
   finally{inputBusy=false;}
   // A failure ends control only if the session is still live and the grant hasn't changed
   // meanwhile.
   if(failure!=null&&!ended&&epoch==controlEpoch){
     await StopRemoteControl(failure);
     localControlFailure=true;controlMessage=failure;status.Text=failure;SessionLog.Write("input stopped",failure);
   }
 }
 async void PictureQualityChanged(object s,EventArgs e){
   await CommitPictureQuality();
 }
 async Task CommitPictureQuality(){
   if(changePictureQuality==null||qualityBusy||!viewActive||ended)return;
   // Index 1 means "balanced" and any other index means "high"; the index is then reset to match.
   string quality=qualityChoice.SelectedIndex==1?"balanced":"high";expectedQuality=quality;
   qualityChoice.DroppedDown=false;
   qualityBusy=true;qualityChoice.SelectedIndex=quality=="balanced"?1:0;SetQualityEnabled(false);
   try{
     await changePictureQuality(quality);
   }catch(Exception ex){
     expectedQuality=null;
     if(!ended){status.Text=ex.Message;SessionLog.Write("picture quality failed",ex.Message);}
   }finally{qualityBusy=false;if(!ended)SetQualityEnabled(viewActive);}
 }
 async Task RunClipboardTransfer(string kind,string epoch,string[] files){
   try{
     while(inputBusy&&!ended)await Task.Delay(10);
     await SendInput();
     if(!HasClipboardControl(epoch))throw new IOException("Control ended. Reconnect before copying files.");
     // The release is flushed and control re-checked before the files are copied.
     Queue(new InputEvent{kind="release"});
     while(inputBusy&&!ended)await Task.Delay(10);
     await SendInput();
     if(!HasClipboardControl(epoch))throw new IOException("Control ended. Reconnect before copying files.");
     await ClipboardTransfer(kind,epoch,files);
   }catch(Exception ex){ClipboardMessage(ex.Message);}
 }
}
}
