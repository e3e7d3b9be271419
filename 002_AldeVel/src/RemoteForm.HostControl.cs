using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
namespace AldeVel {
 public sealed partial class RemoteForm:Form {
  void RenderScreens(Snapshot s){var active=s.sharing!=null;stopSharing.Enabled=active||s.pending!=null||approvedID!=null;
   sharingPanel.BackColor=active?AppTheme.Soft:AppTheme.Navy;screenStatus.ForeColor=active?AppTheme.Success:AppTheme.Ink;
   screenStatus.Text=active?"SHARING YOUR SCREEN with "+s.sharing.peer+" (view only)":s.pending!=null?"Screen-view request from "+s.pending.peer:"Not sharing. New PCs need approval; trusted PCs can connect while this app is open.";
   if(!screenRuntime){RenderHostControl(s);return;}
   if(s.pending==null&&consent!=null){consent.Dismiss();consent=null;}
   if(s.pending==null&&quickConsent!=null){quickConsent.Dismiss();quickConsent=null;}
   if(active&&s.sharing.id==approvedID&&!sessionBlocked&&!screenStopping){if(banner==null){banner=new SharingBanner(s.sharing.peer,captureBounds,async ()=>await StopScreen("Screen sharing ended."),async ()=>await StopHostControl("Control stopped."));banner.Show();}captureTimer.Start();}else if(!active){if(approvedID!=null)StopLocalCapture();}else if(!screenStopping){StopLocalCapture();_=StopScreen("Screen sharing requires fresh local acceptance.");}
   if(active&&s.sharing.id==approvedID&&s.sharing.displayChange!=null)_=SwitchDisplay(s.sharing.displayChange);
   else{RenderHostControl(s);
   if(s.pending!=null&&s.pending.id!=shownOffer&&!screenStopping){Action<Rectangle> approve=null;Action decline=null;shownOffer=s.pending.id;var offer=s.pending;if(offer.quick){HandleQuickOffer(offer);return;}
    consent=new ConsentWindow(offer,approve??(approve=async bounds=>{
     bool primary=bounds==consent.PrimaryBounds;var id=offer.id;
     consent.Dismiss();consent=null;Rectangle? requested=primary?(Rectangle?)null:bounds;
     await AcceptConsent(id,requested);
    }),decline??(decline=async()=>{var id=offer.id;consent.Dismiss();consent=null;await DeclineScreen(id);}));consent.Show(this);consent.Activate();}
   }}
  static long CaptureClock(){return (long)(Stopwatch.GetTimestamp()*(1000d/Stopwatch.Frequency));}
  void RequestInteractionCapture(){if(approvedID==null||closing||sessionBlocked)return;interactionCaptureUntil=CaptureClock()+500;if(!interactionCaptureTimer.Enabled)interactionCaptureTimer.Start();var _=CaptureAndPublish();}
  internal static int CaptureSpacing(int encodedBytes){return Math.Max(25,(int)Math.Min(500,(long)encodedBytes*1000/(12L*1024*1024)));}
  async Task CaptureOne(){
   if(closing||sessionBlocked||busy)return;if(Interlocked.CompareExchange(ref captureFlight,1,0)!=0){captureTimer.Interval=50;return;}
   try{Bitmap image;bool interaction=CaptureClock()<interactionCaptureUntil;long quality=interaction?65:55,scale=interaction?75:50;
    if(!ScreenGrab.TryCapture(captureBounds,scale,quality,0,out image))return;long sent;using(image)sent=await engine.InputCall<long>(new{command="screen-frame",id=approvedID,width=image.Width,height=image.Height,scale,quality,changed=100,change=(object)null,image=ToBase64(image)},30000);
    captureTimer.Interval=CaptureSpacing((int)Math.Min(int.MaxValue,sent<0?0:sent));SessionLog.Write("screen-frame","requested quality with normal transport pacing");
   }catch(Exception e){if(!IsTransient(e))await StopScreen("Stopped screen sharing: "+e.Message);
   }finally{Interlocked.Exchange(ref captureFlight,0);}
  }
  static bool ControlStopPressed(){return (GetAsyncKeyState((int)Keys.ControlKey)&0x8000)!=0&&(GetAsyncKeyState((int)Keys.ShiftKey)&0x8000)!=0&&(GetAsyncKeyState((int)Keys.F12)&0x8000)!=0;}
  void InitializeHostControl(TableLayoutPanel panel,bool runtime){hostStopControl.Text="Stop control";hostStopControl.Dock=DockStyle.Fill;hostStopControl.Enabled=false;hostStopControl.Click+=async(s,e)=>{if(hostStopControl.Enabled)await StopHostControl("Control stopped by the local user.");};panel.Controls.Add(hostStopControl,1,0);
   if(runtime){injector=new InputInjector(new NativeInputSink(null),null,null,true,epoch=>PostControlFailure(epoch,"Control stopped because input timed out."));hostInputPump=new InputPump(injector,(id,epoch)=>engine.InputCall<HostInput>(new{command="control-poll",id,epoch}),()=>!closing&&!sessionBlocked&&!ControlStopPressed()&&SystemInformation.VirtualScreen==controlDesktop&&SharedDisplayExists(),(epoch,error)=>PostControlFailure(epoch,error),epoch=>PostInteractionCapture(epoch));}
   FormClosed+=(s,e)=>{if(hostInputPump!=null)hostInputPump.Stop();if(injector!=null)injector.Dispose();};
  }
  protected override void WndProc(ref Message m){if(m.Msg==0x0312&&m.WParam.ToInt32()==StopControlHotkey)_=StopHostControl("Control stopped with Ctrl+Shift+F12.");else base.WndProc(ref m);}
  void StopLocalControl(){localControlEpoch=null;if(clipboardWork!=null&&clipboardWork.Host)CancelClipboard();localControlRevision=0;if(hostInputPump!=null)hostInputPump.Stop();if(injector!=null)injector.Deactivate();
   if(hotkey){UnregisterHotKey(Handle,StopControlHotkey);hotkey=false;}if(controlConsent!=null){controlConsent.Dismiss();controlConsent=null;}hostStopControl.Enabled=false;if(banner!=null)banner.SetControl(false);}
  void PostControlFailure(string epoch,string error){if(!closing&&IsHandleCreated){try{BeginInvoke(new Action(()=>{if(!closing&&localControlEpoch==epoch){try{StopLocalControl();if(engine!=null&&approvedID!=null)_=engine.InputCall<object>(new{command="control-stop",id=approvedID,epoch,message=error});}catch(Exception e){SessionLog.Write("host clipboard withdrawal failed",e);}SessionLog.Write("host control fault",error);}}));}catch(InvalidOperationException){}}}
  void PostInteractionCapture(string epoch){hostInteractionAt=Environment.TickCount;if(Interlocked.Exchange(ref pendingInteraction,1)!=0)return;
   if(!closing&&IsHandleCreated){try{BeginInvoke(new Action(()=>{Interlocked.Exchange(ref pendingInteraction,0);if(!closing){interactionCaptureUntil=CaptureClock()+500;if(!interactionCaptureTimer.Enabled)interactionCaptureTimer.Start();var _=CaptureAndPublish();}}));return;}catch(InvalidOperationException){}}
   Interlocked.Exchange(ref pendingInteraction,0);
  }
  bool SharedDisplayExists(){foreach(var screen in Screen.AllScreens)if(screen.Bounds==captureBounds)return true;return false;}
  void RenderHostControl(Snapshot s){var active=s.sharing;var control=active==null?null:active.control;var allowed=control!=null&&control.allowed;
   if(!screenRuntime){hostStopControl.Enabled=allowed;return;}
   // A remembered client may reconnect while the host app remains open.
   // Its control grant is resumed once per reconnect.
   if(active!=null&&hostResumeSession!=active.id){hostResumeSession=active.id;hostResumeRevision=0;}
   bool resumed=control!=null&&control.revision>hostResumeRevision&&control.reason=="Control connection resumed.";if(control!=null)hostResumeRevision=Math.Max(hostResumeRevision,control.revision);
   if(localControlEpoch!=null&&control!=null&&control.revision<localControlRevision){screenStatus.Text="MOUSE AND KEYBOARD CONTROL for "+active.peer+" | Ctrl+Shift+F12 stops control";}
   else{if(localControlEpoch!=null&&(!allowed||control.epoch!=localControlEpoch)){SessionLog.Write("host control ended",control==null?"Screen sharing ended.":control.reason);StopLocalControl();}
   if(resumed&&allowed&&localControlEpoch==null&&active.id==approvedID&&!sessionBlocked&&!screenStopping&&!closing){try{if(!ScreenGrab.Available())throw new IOException("The desktop is unavailable for control.");if(!RegisterHotKey(Handle,StopControlHotkey,0x4006u,(uint)Keys.F12))throw new IOException("The stop-control shortcut is unavailable.");hotkey=true;controlDesktop=SystemInformation.VirtualScreen;localControlEpoch=control.epoch;localControlRevision=control.revision;ResetHostClipboard();hostInputPump.Start(active.id,control.epoch,captureBounds,controlDesktop);SessionLog.Write("host control resumed","");}catch(Exception e){_=StopHostControl(e.Message);}}
   hostStopControl.Enabled=localControlEpoch!=null;if(banner!=null)banner.SetControl(localControlEpoch!=null);if(localControlEpoch!=null)screenStatus.Text="MOUSE AND KEYBOARD CONTROL for "+active.peer+" | Ctrl+Shift+F12 stops control";var request=control==null?null:control.requested;if(controlConsent!=null&&string.IsNullOrEmpty(request)){controlConsent.Dismiss();controlConsent=null;}
   if(!string.IsNullOrEmpty(request)&&request!=shownControlRequest&&active.id==approvedID&&!sessionBlocked&&!screenStopping){shownControlRequest=request;var id=active.id;controlConsent=new ControlConsentWindow(active.peer,()=>_=ApproveControl(id,request),async ()=>{try{if(!closing&&engine!=null)await engine.InputCall<object>(new{command="control-decline",id=approvedID,request=shownControlRequest});}finally{if(!closing)Render(current);}});controlConsent.Show(this);controlConsent.Activate();}
   }
  }
  internal static void TestControlRevisions(Action<bool,string> check){using(var form=new RemoteForm(false,null,null)){form.screenRuntime=true;form.approvedID="fixture";form.localControlEpoch="accepted";form.localControlRevision=5;var old=new ScreenInfo{id="fixture",peer="test",control=new ControlInfo{revision=4}};form.RenderHostControl(new Snapshot{sharing=old});check(form.localControlEpoch=="accepted","Host ignores permission snapshots older than the accepted grant");old.control.revision=6;form.RenderHostControl(new Snapshot{sharing=old});check(form.localControlEpoch==null,"Host honours a current revocation");}}

  void InitializeQuickConnect(bool runtime){if(runtime){trusted=new TrustedPcStore(null);sessionBlocked=!ScreenGrab.Available();}trustedButton.Click+=(s,e)=>ShowAccessPermissions();
   FormClosing+=(s,e)=>{if(quickConsent!=null){quickConsent.Dismiss();quickConsent=null;}};
  }
  async Task ForgetTrusted(string id){if(trusted!=null&&trusted.Forget(id,!sessionBlocked&&engine!=null&&approvedID!=null?async(epoch,revision)=>await engine.InputCall<object>(new{command="trusted-revoked",id=approvedID,peerId=id,epoch,revision}):null))await RefreshStatus();}
  void HandleQuickOffer(ScreenInfo offer){if(QuickSupport.Active&&offer.peerId!="public:"+QuickSupport.Ticket.ownerKey){_=DeclineScreen(offer.id);return;}
   if(connectionApproving)return;
    if(trusted!=null)trusted.Reload();
    if(!QuickSupport.Active&&trusted!=null&&current!=null){foreach(var screen in Screen.AllScreens)if(trusted.CanConnect(offer.peerId,screen.DeviceName,!sessionBlocked&&ScreenGrab.Available(),current.requestsPaused)){_=Approve(offer,screen,false,true);return;}}
    quickConsent=new QuickConsentWindow(offer,(screen,remember)=>_=Approve(offer,screen,remember,false),()=>_=DeclineScreen(offer.id));quickConsent.Show(this);quickConsent.Activate();
  }
  internal static void TestStableRefresh(Action<bool,string> check){using(var form=new RemoteForm(false,null,null)){var pc=new Peer{peerId="fixture-work",name="Work",online=true};var offline=new Peer{peerId="fixture-family",name="Family",online=false};var snapshot=new Snapshot{state="Running",peerId="fixture-local",peers=new[]{pc,offline}};form.Render(snapshot);form.Show();Application.DoEvents();form.peers.Items[0].Selected=true;Application.DoEvents();
     int enabledChanges=0;form.requestView.EnabledChanged+=(s,e)=>enabledChanges++;var buttons=new Button[]{form.requestView,form.trustedButton,form.refresh};var buttonBounds=new Rectangle[buttons.Length];for(int button=0;button<buttons.Length;button++)buttonBounds[button]=buttons[button].Bounds;
     // A periodic list refresh reorders rows and changes nuisance text such
     // as names and addresses.  Neither should clear the selected PC, replace
     // the connection target or disable Connect while the identity and
     // reachability remain unchanged.
     for(int refresh=0;refresh<12;refresh++){pc.name="Work "+refresh;pc.ip="100.64.0."+refresh;offline.online=!offline.online;snapshot.peers=refresh%2==0?new[]{offline,pc}:new[]{pc,offline};form.Render(snapshot);Application.DoEvents();check(form.requestView.Enabled&&form.target.Text=="node:fixture-work"&&form.peers.SelectedItems.Count==1,"Refresh preserves selected identity and Connect availability");}
     check(enabledChanges==0,"List refreshes never flash Connect through a disabled intermediate state");
     // Host receive state is independent work. It must not replace the
     // adjacent buttons or disturb the already-ready Connect state.
     for(int status=0;status<12;status++){form.UpdateIncomingButtons(status%2==0);Application.DoEvents();for(int button=0;button<buttons.Length;button++)check(buttons[button].Visible&&buttons[button].Bounds==buttonBounds[button],"Host status changes keep every action button visible and stationary");}
     check(enabledChanges==0,"Host status changes do not disturb Connect");
     // A genuine online change is not a nuisance list refresh and still
     // updates the control deterministically.
     pc.online=false;form.Render(snapshot);Application.DoEvents();check(!form.requestView.Enabled&&enabledChanges==1,"A genuine offline change disables Connect once");pc.online=true;form.Render(snapshot);Application.DoEvents();check(form.requestView.Enabled&&enabledChanges==2,"A genuine online change enables Connect once");
     // Removal remains authoritative: the disappeared selection is not
     // silently reselected when the PC later returns.
     snapshot.peers=new[]{offline};form.Render(snapshot);Application.DoEvents();check(!form.requestView.Enabled&&form.target.Text==""&&form.peers.SelectedItems.Count==0,"Removing the selected PC clears the target and disables Connect");snapshot.peers=new[]{pc,offline};form.Render(snapshot);Application.DoEvents();check(!form.requestView.Enabled&&form.target.Text=="","A returning PC is not silently reselected");form.Close();
    }
  }

  public static void TestQuickLayout(Action<bool,string> check,string output){using(var form=new RemoteForm(false,null,null)){
    var pc=new Peer{peerId="fixture-work",name="Work PC (test)",ip="100.64.0.11",online=true};var offline=new Peer{peerId="fixture-family",name="Family PC (test)",ip="100.64.0.12",online=false};
    form.Render(new Snapshot{state="Running",peerId="fixture-local",peers=new[]{pc,offline}});form.Show();Application.DoEvents();
    check(!form.requestView.Enabled,"Connect requires a selected PC");
    form.peers.Items[0].Selected=true;Application.DoEvents();check(form.requestView.Enabled&&form.target.Text=="node:fixture-work","Selecting an online PC enables Connect without a code");
    // Every row has a stable identifier, and the local device displays the
    // same identifier it advertises to peers.
    check(form.peers.Columns[2].Text=="PC number"&&form.peers.Items[0].SubItems[2].Text==DeviceNumbers.For("fixture-work")&&form.deviceNumber.Text==DeviceNumbers.For("fixture-local"),"Local and listed PCs show stable device numbers");
    check(form.requestView.Visible&&form.trustedButton.Visible&&form.requestView.Parent.ClientRectangle.Contains(form.requestView.Bounds),"Connect and Access permissions are visible");
    // Options holds no duplicate permissions item, while the primary
    // button stays visible.
    form.UpdateIncomingButtons(true);check(form.trustedButton.Visible,"Access permissions stays visible for the installed host");
    foreach(ToolStripItem option in form.optionsMenu.Items)check(!option.Text.StartsWith("Access permissions")&&!option.Text.StartsWith("Windows sign-in"),"Options does not duplicate access permissions");
    form.UpdateIncomingButtons(false);check(form.trustedButton.Visible,"Desktop receiving keeps Access permissions available");
    check(form.numberToConnect.Visible&&form.connectNumber.Visible&&form.connectNumber.Parent.ClientRectangle.Contains(form.connectNumber.Bounds)&&!form.connectNumber.Enabled,"Connect by number is visible and requires an entered number");
    form.peers.Items[0].Selected=false;form.numberToConnect.Text=DeviceNumbers.For("fixture-work");Application.DoEvents();check(form.connectNumber.Enabled&&!form.requestView.Enabled,"Number connection works without selecting a list entry");
    // At the minimum window size the number row and the PC list still fit.
    form.Size=form.MinimumSize;Application.DoEvents();check(form.numberToConnect.Width>100&&form.peers.Height>=80&&form.connectNumber.Parent.ClientRectangle.Contains(form.connectNumber.Bounds),"Number entry and button fit the minimum window size");
    form.Preview(Path.Combine(output,"ui-quick-connect.png"));
    form.Show();form.peers.Items[0].Selected=false;form.peers.Items[1].Selected=true;Application.DoEvents();check(!form.requestView.Enabled,"Offline PC does not enable Connect");
  }}

  void InitializeFiles(TableLayoutPanel connectGrid){
   optionsMenu.Items.Insert(0,new ToolStripMenuItem("File transfers…",null,(s,e)=>ShowTransfers()));
   FormClosing+=(s,e)=>{if(fileConsent!=null)fileConsent.Dismiss();if(transfersWindow!=null)transfersWindow.Close();};
  }
  void UpdateFileButtons(){contextSendFile.Enabled=CanSendContextFile();sendFile.Enabled=engine!=null&&!busy&&current!=null&&current.state=="Running"&&peers.SelectedItems.Count==1&&(PublicNetwork||peers.SelectedItems[0].SubItems[1].Text=="Online")&&!string.IsNullOrEmpty(target.Text);if(transfersWindow!=null&&!transfersWindow.IsDisposed)transfersWindow.SetSend(async()=>await SendFile(),peers.SelectedItems.Count==1?peers.SelectedItems[0].Text:"",sendFile.Enabled);}
  void ShowTransfers(){if(transfersWindow==null||transfersWindow.IsDisposed){transfersWindow=new TransfersWindow(CancelFile,RetryFile,PauseFile);transfersWindow.ChooseDevice=ShowSaveDevice;transfersWindow.Render(latestFiles);transfersWindow.Show(this);}else transfersWindow.Activate();UpdateFileButtons();}
  async Task SendFileTo(string pc,IWin32Window owner=null){
   var jobs=new List<FileTransfer>();
   try{owner=owner??this;
    if(engine==null||busy||current==null||current.state!="Running"||string.IsNullOrEmpty(pc))return;
    if(!Filer.FirstUse(Path.Combine(settingsFolder,"first.dat")))Announcements.Local(new{id="f"+DateTime.UtcNow.Ticks,time=DateTime.UtcNow,kind="Files",sender=LocalPeerName(),text="You control what leaves this PC and where incoming files are saved."});
    if(Filer.Pause.Exists)await PauseFile(null,false);
    var dialog=new OpenFileDialog();if(latestFiles!=null&&latestFiles.outgoing!=null&&Directory.Exists(latestFiles.outgoing.sourceFolder))dialog.InitialDirectory=latestFiles.outgoing.sourceFolder;dialog.Title="Send a file";dialog.CheckFileExists=true;dialog.Multiselect=true;if(dialog.ShowDialog(owner)!=DialogResult.OK){dialog.Dispose();return;}var paths=dialog.FileNames;dialog.Dispose();
    foreach(var path in paths){
    var sent=null!=await FileCall<Snapshot>(new{command="file-send",peerId=pc,path=path,secret=Filer.NewSecret()});if(sent)latestFiles=await FileCall<FileTransfers>(new{command="file-list"});
    var job=sent?latestFiles.items.Where(j=>j.direction=="Sending"&&j.path==path&&(j.peerId==pc||"node:"+j.peerId==pc)&&(j.state=="Queued"||j.state=="Waiting"||j.state=="Resuming"||j.state=="Transferring")).OrderByDescending(j=>j.revision).FirstOrDefault():null;if(job!=null)jobs.Add(job);}
   }catch(Exception e){Formatter.Error(owner,Filer.Friendly(Filer.ExtractJavaScriptMessage(e.Message),"The file could not be added."));return;}
   foreach(var job in jobs)try{await ShowTransferOffer("send",job,job.path,null);if(job!=null)await ConfirmSendFile(job);}finally{await RefreshFileState();}}
  async Task PauseFile(string id,bool pause){if(busy)return;busy=true;try{latestFiles=await FileCall<FileTransfers>(new{command="file-pause",id=id,pause=pause});UpdateFileButtons();}catch(Exception e){Formatter.Error(this,Filer.Friendly(Filer.ExtractJavaScriptMessage(e.Message),"The file transfers setting could not change."));}finally{busy=false;}}
  async Task RetryFile(string id){if(busy)return;busy=true;try{latestFiles=await FileCall<FileTransfers>(new{command="file-retry",id=id});Announcements.Local(new{id="r"+DateTime.UtcNow.Ticks,time=DateTime.UtcNow,kind="Files",sender=LocalPeerName(),text="File transfer resumed."});}catch(Exception e){Formatter.Error(this,Filer.Friendly(Filer.ExtractJavaScriptMessage(e.Message),"The file could not resume."));}finally{busy=false;UpdateFileButtons();}}
  async Task CancelFile(string id){if(busy)return;busy=true;try{var next=await FileCall<FileTransfers>(new{command="file-cancel",id=id});if(next==null)next=latestFiles;latestFiles=next;UpdateFileButtons();}catch(Exception e){Formatter.Error(this,Filer.Friendly(Filer.ExtractJavaScriptMessage(e.Message),"The file could not be cancelled."));}finally{busy=false;}}
  async Task<bool> AcceptFile(string id,string path,bool automatic=false){FileHashWindow window=null;if(engine==null||closing||sessionBlocked||!ScreenGrab.Available())throw new IOException("Unlock the normal desktop before accepting a file.");try{if(Filer.Pause.Exists)await PauseFile(null,false);if(await FileCall<Snapshot>(new{command="file-accept",id=id,path=path})==null)return false;latestFiles=await FileCall<FileTransfers>(new{command="file-list"});var job=latestFiles.items.FirstOrDefault(j=>j.id==id);if(job==null||job.state!="Waiting")return false;
    if(automatic||fileConsent!=null)return latestFiles.items.FirstOrDefault(j=>j.id==id)!=null;
    window=new FileHashWindow(()=>_=FileCall<Snapshot>(new{command="file-hash-cancel",id=id}));window.Show();var hash=await FileCall<Snapshot>(new{command="file-hash",id=id});await ReplaceTransferWindow(window);window=null;
    if(!hash.fileHashReady||job.state!="Waiting")return false;
    FileConsent consent=null;consent=new FileConsent(job,path,false,async()=>{
     consent=null;if(await FileCall<Snapshot>(new{command="file-decline",id=id})!=null){fileConsent=null;return;}
     try{Filer.RejectPartial(job.destination,job.size);if(await FileCall<Snapshot>(new{command="file-reject",id=id})!=null){fileConsent=null;return;}}catch(Exception e){Formatter.Error(this,Filer.Friendly(Filer.ExtractJavaScriptMessage(e.Message),"The transfer could not be declined."));}fileConsent=null;},isTrustedPeer);
    await consent.Watch();consent.Show(this);consent.Activate();return true;
   }catch(Exception e){if(window!=null)window.Dismiss();var message=Filer.Friendly(Filer.ExtractJavaScriptMessage(e.Message),"The file could not be accepted.");Formatter.Error(this,message);Announcements.Local(new{id="r"+DateTime.UtcNow.Ticks,time=DateTime.UtcNow,kind="Files",sender=LocalPeerName(),text=message});return false;
   }finally{ReleaseFileHash(id);}
  }
  Task<T> FileCall<T>(object command){if(engine==null)throw new IOException("Connect AldeVel before using file transfers.");return engine.Call<T>(command);}
  Task SendFile(){return SendFileTo(target.Text);}
  string settingsFolder{get{return Engine.Root;}}
  string LocalPeerName(){return current!=null&&!string.IsNullOrEmpty(current.name)?current.name:Environment.MachineName;}
  bool isTrustedPeer{get{return trusted!=null&&current!=null&&current.sharing!=null&&trusted.Find(current.sharing.peerId)!=null;}}
  async Task RefreshFileState(){if(engine!=null&&!closing)RenderFiles(await FileCall<FileTransfers>(new{command="file-list"}));}
  Task ShowTransferOffer(string kind,FileTransfer job,string path,object owner){ShowTransfers();result.ForeColor=AppTheme.Ink;result.Text=kind=="send"?"Offered "+job.name+" to "+job.peer+". Waiting for that PC to choose where to save it.":"Receiving "+job.name+".";return Task.FromResult(0);}
  async Task ConfirmSendFile(FileTransfer job){
   while(!closing&&engine!=null){var files=await FileCall<FileTransfers>(new{command="file-list"});var now=files==null||files.items==null?null:files.items.FirstOrDefault(j=>j.id==job.id);
    if(now==null||now.state=="Failed"){result.ForeColor=AppTheme.Ink;result.Text=Filer.Friendly(now==null?null:now.error,job.name+" was not sent.");return;}
    if(now.state!="Waiting"&&now.state!="Queued"){result.ForeColor=AppTheme.Ink;result.Text=now.peer+" accepted "+now.name+".";return;}
    await Task.Delay(500);}}
  Task ReplaceTransferWindow(FileHashWindow window){window.Dismiss();ShowTransfers();return Task.FromResult(0);}
  void ReleaseFileHash(string id){if(engine!=null&&!closing)FileCall<object>(new{command="file-hash-cancel",id=id}).ContinueWith(t=>t.Exception,TaskContinuationOptions.OnlyOnFaulted);}
  async void AutoReceiveFile(FileTransfer file){try{using(var dialog=new SaveFileDialog()){dialog.FileName=file.name;dialog.InitialDirectory=latestFiles.DownloadFolder;dialog.OverwritePrompt=false;if(dialog.ShowDialog(this)==DialogResult.OK)await AcceptFile(file.id,dialog.FileName,true);}}catch(Exception e){SessionLog.Write("automatic file receipt failed",e);}}
 }
}
