/*
 * Extends the main window with a per-PC description editor, PC removal and restore, the PC list's
 * context menu, the update button and the request that starts networking. It also holds
 * self-checks that drive these paths and the clipboard file workflow through real forms.
 * Descriptions and removal marks live in two PcDescriptionStore instances wired up by
 * InitializeDescriptions, and an empty stored value means "no description" or "not removed". One
 * inline TextBox is laid over the Description cell. editingDescriptionId names the PC being
 * edited, and endingDescriptionEdit stops FinishDescriptionEdit from re-entering while it hides
 * the editor. Changes re-render from the current snapshot when one exists.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace AldeVel {
public sealed partial class RemoteForm : Form {
 /// <summary>
 /// Checks the clipboard workflow, passing each result to check with a message. ClipboardWatch is
 /// checked first: the first sequence in an epoch (10) only sets a baseline, so 11 is the first
 /// reported change. A published sequence is recorded without being reported. A copy seen during a
 /// transfer is held back and reported on the next idle call. A null or different epoch resets the
 /// history.
 /// </summary>
 internal static void TestClipboardWorkflows(string fixture, Action<bool,string> check){
  var watch=new ClipboardWatch();
  check(!watch.Changed("epoch",10u,false,false,false),"New control session does not expose a previous clipboard selection");
  check(watch.Changed("epoch",11u,false,false,false),"A fresh Windows Copy triggers file synchronization");
  check(!watch.Changed("epoch",12u,true,false,false)&&!watch.Changed("epoch",12u,false,false,false),"Published remote files do not echo back to their sender");
  check(!watch.Changed("epoch",13u,false,true,false)&&watch.Changed("epoch",13u,false,false,false),"A new copy made during a transfer is deferred rather than lost");
  check(!watch.Changed(null,14u,false,false,false)&&!watch.Changed("new",14u,false,false,false),"Revocation and a new grant reset clipboard history");
  // Attaches a ViewerWindow to an in-memory clipboard holding text only, so the viewer should read
  // text and no files.
  using(var f=new RemoteForm(false,null,null))using(var v=new ViewerWindow((Engine)null,null,null)){
   var board=new MemoryFileClipboard();board.SetText("copied");f.fileClipboard=board;f.viewer=v;f.ConnectClipboardViewer();f.viewer=null;
   check(v.ReadClipboardFiles()==null&&v.ReadClipboardText()=="copied"&&v.ClipboardReceived(),"The connected viewer's Ctrl+V reads the program's clipboard");
  }
  // Each mode runs a full host/viewer exchange over an in-memory network, with fresh clipboards
  // and forms per mode.
  var modes=new[]{"remote-menu-copy","local-menu-copy","local-ctrl-v","destination-changed","clipboard-changed","revoked","stale-offer"};
  foreach(var mode in modes){
   var network=new ClipboardTestNetwork();
   var host=new MemoryFileClipboard();var viewer=new MemoryFileClipboard();
  int pasted=0;
   using(var hostForm=new RemoteForm(false,null,null))using(var viewerForm=new RemoteForm(false,null,null)){
    hostForm.screenRuntime=viewerForm.screenRuntime=true;
    hostForm.fileClipboard=host;viewerForm.fileClipboard=viewer;
    hostForm.clipboardCommands=network.Host;viewerForm.clipboardCommands=network.Viewer;
    hostForm.clipboardAllowedOverride=w=>true;
    viewerForm.clipboardAllowedOverride=w=>true;
    // Counts injected paste input instead of sending real keystrokes, so the checks can assert how
    // many pastes happened.
    hostForm.clipboardInputOverride=(epoch,events)=>{pasted++;};
    var source=Path.Combine(fixture,"Folder");var paths=new[]{source,Path.Combine(fixture,"Empty.txt")};
    // In the remote modes the host copies and publishes an offer. In stale-offer the host
    // clipboard is then replaced, so the offer's sequence no longer matches the clipboard.
    bool remoteSource=mode=="remote-menu-copy"||mode=="stale-offer";
    bool localPaste=mode=="local-menu-copy";
    if(remoteSource){host.Copy(paths);hostForm.publishedClipboardOffer=new string('f',48);hostForm.publishedClipboardSequence=host.Sequence;hostForm.publishedClipboardPaths=paths;if(mode=="stale-offer")host.Copy(null);}else viewer.Copy(paths);
    // These hooks fire when the network accepts the transfer, so the destination change, new local
    // copy or revoked access lands mid-transfer.
    if(mode=="destination-changed")network.OnAccept=()=>viewerForm.RemoteDestinationChanged();
    if(mode=="clipboard-changed")network.OnAccept=()=>viewerForm.NoteLocalClipboardIntent();
    if(mode=="revoked")network.OnAccept=()=>viewerForm.ApplyClipboardAccess(new ClipboardAccess(false,false,false,"test-grant"));
    // Remote sources are pulled with "copy" and an offer; otherwise the viewer's paths are pushed
    // with "paste". localPaste is set only for local-menu-copy.
    var done=viewerForm.BeginClipboardCore(remoteSource?"copy":"paste","epoch",remoteSource?null:paths,remoteSource?new string('f',48):null,localPaste,false,null);
    // Pumps both forms for up to 10 seconds, feeding each its own snapshot and file state. The
    // loop stops once the start task and both sides' work have completed and neither side is still
    // working.
    var deadline=DateTime.UtcNow.AddSeconds(10);
    while(DateTime.UtcNow<deadline){
     Application.DoEvents();hostForm.RenderClipboard(network.Snapshot(true));viewerForm.RenderClipboard(network.Snapshot(false));
     var hostFile=network.Files(network.Host);var viewerFile=network.Files(network.Viewer);
     hostForm.RenderClipboardFile(hostFile.incoming,hostFile.outgoing);viewerForm.RenderClipboardFile(viewerFile.incoming,viewerFile.outgoing);
     if(done.IsCompleted&&hostForm.clipboardWork!=null&&hostForm.clipboardWork.Completion.Task.IsCompleted&&
      viewerForm.clipboardWork.Completion.Task.IsCompleted&&!hostForm.clipboardWork.Working&&!viewerForm.clipboardWork.Working)break;
     Thread.Sleep(3);}
    try{check(hostForm.clipboardWork!=null&&hostForm.clipboardWork.Ended&&viewerForm.clipboardWork.Ended,"Desktop workflow terminates: "+mode);
    // Mid-transfer clipboard change, revocation and a stale offer must end the host request as
    // Failed; the other four modes must complete.
    bool failure=mode=="clipboard-changed"||mode=="revoked"||mode=="stale-offer";
    check(network.HostRequest.state==(failure?"Failed":"Completed"),"Desktop workflow result: "+mode);
    if(!failure){
     var destination=remoteSource?viewer:host;
     // The archive must carry the folder with a nested binary file byte-for-byte and an empty
     // subfolder.
     check(destination.Imported&&destination.Paths.Length==2&&File.ReadAllBytes(Path.Combine(destination.Paths[0],"Nested","data.bin")).SequenceEqual(File.ReadAllBytes(Path.Combine(source,"Nested","data.bin")))&&Directory.Exists(Path.Combine(destination.Paths[0],"Empty")),"Real archive, binary data and folders reach the destination clipboard: "+mode);
     check(pasted==(mode=="local-ctrl-v"?1:0),"Paste injected only for an explicit shortcut into the unchanged destination: "+mode);
     if(localPaste)check(viewerForm.stagedClipboardEpoch=="epoch"&&viewerForm.stagedClipboardSequence==viewer.Sequence,"Staged selection can be pasted repeatedly without sending files again");
    }else check(pasted==0&&!host.Imported&&!viewer.Imported,"Failed or revoked copy cannot publish files or inject paste: "+mode);
    if(mode=="stale-offer")check(network.Accepted==0,"Stale clipboard offer rejected before transferring any archive");
   }finally{
    // Clears Keep before CleanClipboard so each side's temporary folder is removed even when a
    // check failed.
    foreach(var form in new[]{hostForm,viewerForm})if(form.clipboardWork!=null&&!string.IsNullOrEmpty(form.clipboardWork.Folder)){form.clipboardWork.Keep=false;form.CleanClipboard(form.clipboardWork);}
    hostForm.screenRuntime=viewerForm.screenRuntime=false;
   }}}
 }
 /// <summary>
 /// Incoming desktop is offered only when screen capture works and HostAvailability does not
 /// already own incoming access for the current peer. A null peer id is passed when there is no
 /// snapshot.
 /// </summary>
 bool IncomingDesktopAvailable{get{return ScreenGrab.Available()&&!HostAvailability.OwnsIncoming(current==null?null:current.peerId);}}
 /// <summary>
 /// Builds the "start" command for the engine and throws when no connection settings were loaded.
 /// sessionHours falls back to 1 when no desktop options exist.
 /// </summary>
 object StartNetworkRequest(){
  if(serviceSettings==null)throw new IOException("Connection setup is missing. Extract the complete AldeVel download including connection-service.json.");
  return new{command="start",statePath=IncomingAccess.StatePath,kind="desktop",available=IncomingDesktopAvailable,
   sessionHours=desktopOptions==null?1:desktopOptions.SessionHours,pcName=pcName.Text,connectionService=serviceSettings==null?null:serviceSettings.url,enrollmentKey=serviceSettings==null?null:serviceSettings.enrollmentKey};}
 /// <summary>
 /// &amp;&amp; binds tighter than ||, so this is true for a public-mode snapshot or whenever
 /// connection settings exist, even with no snapshot.
 /// </summary>
 bool PublicNetwork{get{return current!=null&&current.mode=="public"||serviceSettings!=null;}}
 /// <summary>
 /// Renders a public-mode snapshot, saves a preview image to output, and checks the wording and the
 /// presence text of each row.
 /// </summary>
 internal static void TestPublicLayout(string output,Action<bool,string> check){
  using(var f=new RemoteForm(false,null,null)){
   var snapshot=new Snapshot{mode="public",state="Running",peerId="public:"+new string('0',64),name="home-pc",peers=new[]{
    new Peer{peerId="public:"+new string('1',64),name="family-pc",online=true,presence="online"},
    new Peer{peerId="public:"+new string('2',64),name="office-pc",presence="offline"}}};
   f.Render(snapshot);f.Preview(Path.Combine(output,"ui-public-network.png"));f.Show();Application.DoEvents();
   check(!f.signIn.Visible&&f.detail.Text.Contains("PC number")&&!f.detail.Text.Contains("Tailscale"),"Public mode uses PC numbers and does not ask for Tailscale sign-in");
   check(f.peers.Items[0].SubItems[1].Text=="Online"&&f.peers.Items[1].SubItems[1].Text=="Offline","Saved public PCs show verified availability");
   check(f.Text=="AldeVel","Window title has no old tagline");
   // Presence text drives the status column. "checking" and "unknown" must replace "Online" even
   // though only presence changed.
   snapshot.peers[0].presence="checking";snapshot.peers[0].online=false;f.Render(snapshot);
   check(f.peers.Items[0].SubItems[1].Text=="Checking...","New contacts are checked before claiming availability");
   snapshot.peers[0].presence="unknown";f.Render(snapshot);
   check(f.peers.Items[0].SubItems[1].Text=="Unknown","Loss of presence freshness updates the row even when online boolean is unchanged");
   // In public mode a bare online flag with no presence yields "Unknown".
   check(PeerStatus(new Peer{online=true},"public")=="Unknown","Legacy cached online flag is not trusted in public mode");
  }
 }
 /// <summary>
 /// Signing is offered only in public mode with a running engine. The delegate asks the engine to
 /// sign the given file; otherwise null is passed to the update client.
 /// </summary>
 Func<string,Task<UpdateRequest>> UpdateSigner(){return PublicNetwork&&engine!=null?new Func<string,Task<UpdateRequest>>(path=>engine.Call<UpdateRequest>(new{command="update-sign",file=path})):null;}
 /// <summary>
 /// Adds a 230-pixel right-docked panel holding the version label and the update button. The button
 /// is anchored top-right, so it stays at the panel's edge as the header resizes.
 /// </summary>
 void InitializeUpdates(Panel header){
  var right=new Panel{Width=230,Dock=DockStyle.Right};
  right.Controls.Add(new Label{Text="VERSION "+UpdateTrust.Installed,Dock=DockStyle.Top,Height=24,TextAlign=ContentAlignment.MiddleRight,ForeColor=AppTheme.OnNavyMuted});
  Setup(checkUpdates,"Check for updates",false);checkUpdates.Dock=DockStyle.None;checkUpdates.Size=new Size(180,32);checkUpdates.Location=new Point(50,30);checkUpdates.Anchor=AnchorStyles.Top|AnchorStyles.Right;right.Controls.Add(checkUpdates);header.Controls.Add(right);
  // Installed copies get the installed update window with the optional signer; others get the
  // standalone window. An OK result exits the application so the update can take over.
  checkUpdates.Click+=delegate{using(Form window=Engine.IsInstalled?new InstalledUpdateWindow(new InstalledUpdateClient(UpdateSigner()),InstalledUpdateRestart.Launch):(Form)new UpdateWindow()){if(window.ShowDialog(this)==DialogResult.OK)ExitApplication();}};
 }
 /// <summary>
 /// Sending needs a running engine, an idle open window, a Running snapshot and exactly one
 /// selected row. That row must show "Online" and carry a string tag, which is the target passed to
 /// SendFileTo.
 /// </summary>
 bool CanSendContextFile(){return engine!=null&&!closing&&!busy&&current!=null&&current.state=="Running"&&peers.SelectedItems.Count==1&&peers.SelectedItems[0].SubItems[1].Text=="Online"&&!string.IsNullOrEmpty(peers.SelectedItems[0].Tag as string);}
 /// <summary>
 /// Connect depends on the row's displayed status text, so a row still "Checking..." or "Unknown"
 /// cannot be connected.
 /// </summary>
 bool CanConnectContext(){return !closing&&!busy&&!androidSection&&requestView.Enabled&&peers.SelectedItems.Count==1&&peers.SelectedItems[0].SubItems[1].Text=="Online";}
 void InitializeDescriptions(PcDescriptionStore store,PcDescriptionStore removed){
  removedPcs=removed;
  descriptions=store;
  // Appends the Description column to the peer list; its index must equal DescriptionColumn for
  // hit tests and painting.
  peers.Columns.Add("Description",260);peers.ShowItemToolTips=true;
  descriptionEditor.Visible=false;descriptionEditor.MaxLength=240;
  descriptionEditor.AccessibleName="PC description";descriptionEditor.AccessibleDescription="Enter saves your description. Escape cancels.";
  AppTheme.TextField(descriptionEditor);peers.Controls.Add(descriptionEditor);
  descriptionEditor.KeyDown+=delegate(object s,KeyEventArgs e){
   // Suppresses the key so Enter and Escape neither beep nor reach the list. Enter saves and
   // Escape cancels, and focus returns to the list only when the edit actually ended.
   if(e.KeyCode==Keys.Enter||e.KeyCode==Keys.Escape){e.SuppressKeyPress=true;e.Handled=true;if(FinishDescriptionEdit(e.KeyCode==Keys.Enter))peers.Focus();}
  };
  // Leaving the editor saves, except while FinishDescriptionEdit is itself hiding the editor,
  // which would otherwise trigger a second finish.
  descriptionEditor.Leave+=delegate{if(!endingDescriptionEdit)FinishDescriptionEdit(true);};
  peers.MouseClick+=delegate(object s,MouseEventArgs e){
   if(e.Button!=MouseButtons.Left)return;
   var hit=peers.HitTest(e.Location);
   // Only a left click on the Description cell opens the editor; clicks on other columns just
   // select.
   if(hit.Item!=null&&hit.SubItem!=null&&hit.Item.SubItems.IndexOf(hit.SubItem)==DescriptionColumn)BeginDescriptionEdit(hit.Item);
  };
  peers.KeyDown+=delegate(object s,KeyEventArgs e){
   if(e.KeyCode==Keys.F2&&peers.SelectedItems.Count==1){e.SuppressKeyPress=true;e.Handled=true;BeginDescriptionEdit(peers.SelectedItems[0]);}
  };
  descriptionMenu.Items.Add(contextConnect);
  descriptionMenu.Items.Add(new ToolStripSeparator());
  contextConnect.Click+=async delegate{
   if(!CanConnectContext())return;
   await ConnectSelectedAsync();
  };
  // Menu positions matter: 0 Connect, 1 separator, 2 Edit, 3 Remove, 4 separator, 5 Send file. The
  // Opening handler enables items 2 and 3 by index.
  descriptionMenu.Items.Add("Edit description...",null,delegate{if(peers.SelectedItems.Count==1)BeginDescriptionEdit(peers.SelectedItems[0]);});
  descriptionMenu.Items.Add("Remove PC",null,delegate{RemoveSelectedPc();});
  descriptionMenu.Items.Add(new ToolStripSeparator());
  descriptionMenu.Items.Add(contextSendFile);
  contextSendFile.Click+=async delegate{if(!CanSendContextFile())return;var tag=peers.SelectedItems[0].Tag as string;await SendFileTo(tag,null);};
  // Right-click first selects the row under the pointer, so the menu acts on that row and not on
  // an earlier selection.
  peers.MouseDown+=delegate(object s,MouseEventArgs e){if(e.Button==MouseButtons.Right)SelectContextPc(e.Location);};
  descriptionMenu.Opening+=delegate(object s,System.ComponentModel.CancelEventArgs e){
   bool one=peers.SelectedItems.Count==1;
   contextSendFile.Enabled=CanSendContextFile();
   contextConnect.Enabled=CanConnectContext();
   descriptionMenu.Items[2].Enabled=one;
   descriptionMenu.Items[3].Enabled=one;
   // With no row or several rows selected the menu does not open at all.
   if(!one)e.Cancel=true;
  };
  peers.ContextMenuStrip=descriptionMenu;
  // Scrolling or resizing columns would leave the editor over the wrong spot, so the edit is saved
  // first.
  peers.BeforeScroll+=delegate{FinishDescriptionEdit(true);};
  peers.ColumnWidthChanging+=delegate{FinishDescriptionEdit(true);};
  Shown+=delegate{
   // Load errors from either store are reported once the window is visible rather than during
   // construction.
   if(descriptions.LoadError!=null)ShowError(descriptions.LoadError);
   if(removedPcs.LoadError!=null)ShowError(removedPcs.LoadError);
  };
  Disposed+=delegate{descriptionMenu.Dispose();};
 }
 void SelectContextPc(Point location){
  var hit=peers.HitTest(location);
  // Deselects every row except the hit one. A click on blank space leaves nothing selected, so
  // Remove has no target.
  foreach(ListViewItem item in peers.Items)item.Selected=item==hit.Item;
  if(hit.Item!=null)hit.Item.Focused=true;
 }
 /// <summary>
 /// A PC counts as removed when its entry in the removed store is non-empty.
 /// </summary>
 bool IsPcRemoved(string id){return removedPcs!=null&&removedPcs.Get(id).Length!=0;}
 void RestorePcToList(string id){
  if(!IsPcRemoved(id))return;
  // Writing an empty value clears the mark and persists it. The list is re-rendered so the row
  // returns.
  removedPcs.Set(id,"");peers.Tag=null;if(current!=null)Render(current);
 }
 void RemoveSelectedPc(){
  if(peers.SelectedItems.Count!=1)return;
  var id=DescriptionPeerId(peers.SelectedItems[0]);if(string.IsNullOrEmpty(id))return;
  // A pending description edit is saved first; if that save fails, removal is abandoned.
  if(!FinishDescriptionEdit(true))return;
  try{
   // Marks the PC as removed before touching the list. If the store throws, the catch reports it
   // and the row stays visible.
   removedPcs.Set(id,"removed");
   peers.Tag=null;
   // Clears the connect target only when it names exactly this PC.
   if(target.Text=="node:"+id)target.Text="";
   if(current!=null)Render(current);
   result.ForeColor=navy;
   result.Text="PC removed from this list. Connect by PC number to add it again. Access permissions are unchanged.";
  }catch(Exception ex){ShowError("Could not remove PC: "+ex.Message);}
 }
 /// <summary>
 /// Rows are identified by a "node:" tag; for example "node:abc" gives "abc", and any other tag or
 /// a null item gives null.
 /// </summary>
 static string DescriptionPeerId(ListViewItem item){
  var tag=item==null?null:item.Tag as string;
  return tag!=null&&tag.StartsWith("node:",StringComparison.Ordinal)?tag.Substring(5):null;
 }
 void PaintDescription(ListViewItem item,string id){
  var description=descriptions.Get(id);
  // Without this the item's style overrides sub-item colours, and the muted placeholder colour
  // would not show.
  item.UseItemStyleForSubItems=false;
  item.SubItems[DescriptionColumn].Text=description.Length==0?"Click to add...":description;
  item.SubItems[DescriptionColumn].ForeColor=description.Length==0?muted:navy;
  item.ToolTipText=(description.Length==0?"Add a description to recognise this PC.":description)+"\r\nClick the Description cell or press F2 to edit. Saved on this PC only.";
 }
 /// <summary>
 /// Opens the inline editor over the Description cell of the given PC. Clicking a PC already being
 /// edited just refocuses the editor.
 /// </summary>
 void BeginDescriptionEdit(ListViewItem item){
  var id=DescriptionPeerId(item);if(string.IsNullOrEmpty(id))return;
  if(editingDescriptionId==id){descriptionEditor.Focus();return;}
  if(!FinishDescriptionEdit(true))return;
  // Finishing the earlier edit re-renders the list, so the row is looked up again by id instead of
  // reusing the passed item.
  item=null;foreach(ListViewItem candidate in peers.Items)if(DescriptionPeerId(candidate)==id){item=candidate;break;}
  if(item==null)return;
  item.EnsureVisible();
  var bounds=Rectangle.Intersect(item.SubItems[DescriptionColumn].Bounds,peers.ClientRectangle);
  // Skips editing when the visible part of the cell is under 30×15, for example when the column is
  // squeezed or scrolled away.
  if(bounds.Width<30||bounds.Height<15)return;
  editingDescriptionId=id;
  descriptionEditor.Text=descriptions.Get(id);
  // Insets the box by 1 px horizontally and 2 px vertically; a cell at (200,40) 260 wide gives a
  // box at (201,42) 258 wide, never narrower than 20.
  descriptionEditor.Bounds=new Rectangle(bounds.X+1,bounds.Y+2,Math.Max(20,bounds.Width-2),descriptionEditor.PreferredHeight);
  descriptionEditor.Visible=true;descriptionEditor.BringToFront();descriptionEditor.Focus();descriptionEditor.SelectAll();
  result.ForeColor=navy;result.Text="Description: Enter to save, Esc to cancel. Saved on this PC only.";
 }
 /// <summary>
 /// Returns false only when saving throws. The editor then stays open with its text and id so the
 /// user can retry or cancel.
 /// </summary>
 bool FinishDescriptionEdit(bool save){
  if(editingDescriptionId==null||endingDescriptionEdit)return true;
  endingDescriptionEdit=true;
  try{
   var id=editingDescriptionId;
   if(save){
    try{descriptions.Set(id,descriptionEditor.Text);}
    catch(Exception ex){ShowError("Could not save description: "+ex.Message);return false;}
   }
   editingDescriptionId=null;descriptionEditor.Visible=false;
   // Repaints matching rows directly before re-rendering, so the cell updates even when there is
   // no snapshot.
   foreach(ListViewItem item in peers.Items)if(DescriptionPeerId(item)==id)PaintDescription(item,id);
   if(current!=null)Render(current);
   result.ForeColor=navy;
   result.Text=save?(descriptions.Get(id).Length==0?"Description cleared.":"Description saved on this PC."):"Description unchanged.";
   return true;
  }finally{endingDescriptionEdit=false;}
 }
 /// <summary>
 /// Checks context Connect, right-click selection, removal by identity, persistence across a new
 /// form, restore, and failure when the store file is locked.
 /// </summary>
 internal static void TestRemovedPcs(string folder,Action<bool,string> check){
  string path=Path.Combine(folder,"removed-pcs.json");
  // Two peers share a display name, so removal must go by peer id and not by name.
  var snapshot=new Snapshot{mode="public",state="Running",peerId="fixture-local",peers=new[]{
   new Peer{peerId="fixture-first",name="Same name",online=true},
   new Peer{peerId="fixture-second",name="Same name",online=false}}};
  using(var f=new RemoteForm(false,null,null)){
   f.removedPcs=new PcDescriptionStore(path,"PC descriptions");
   f.Render(snapshot);f.Show();Application.DoEvents();
   f.peers.Items[0].Selected=true;
   f.peers.Items[0].SubItems[1].Text="Online";
   check(f.CanConnectContext(),"Online selected PC offers context Connect");
   f.busy=true;
   check(!f.CanConnectContext()||!f.requestView.Enabled,"Busy state does not create a second connection");
   f.busy=false;
   var offline=f.peers.Items[1].Bounds;f.SelectContextPc(new Point(offline.Left+12,offline.Top+8));
   check(f.peers.SelectedItems.Count==1&&DescriptionPeerId(f.peers.SelectedItems[0])=="fixture-second","Right-click selects the intended PC rather than the previously selected row");
   check(!f.CanConnectContext(),"Offline context PC cannot connect");
   f.descriptionMenu.Items[3].PerformClick();
   Application.DoEvents();
   check(f.peers.Items.Count==1&&DescriptionPeerId(f.peers.Items[0])=="fixture-first","Remove PC removes only the selected identity, including an offline PC");
   snapshot.peers[1].online=true;
   f.Render(snapshot);
   check(f.peers.Items.Count==1,"Polling and presence changes do not restore a removed PC");
   // A point just above the bottom of the client area lies below both rows, so the right-click
   // selects nothing.
   f.peers.Items[0].Selected=true;f.SelectContextPc(new Point(5,f.peers.ClientSize.Height-2));
   f.RemoveSelectedPc();
   check(f.peers.Items.Count==1,"Right-clicking blank space cannot remove an earlier selection");
   f.Close();
  }
  using(var f=new RemoteForm(false,null,null)){
   f.removedPcs=new PcDescriptionStore(path,"PC descriptions");
   f.Render(snapshot);
   check(f.peers.Items.Count==1,"Removed PCs stay removed after restarting");
   f.RestorePcToList("fixture-second");
   check(f.peers.Items.Count==2&&new PcDescriptionStore(path,"PC descriptions").Get("fixture-second")=="","Connecting by number restores the PC and persists that choice");
   f.Show();Application.DoEvents();
   f.peers.Items[0].Selected=true;
   // An exclusive lock on the store file makes the save throw, exercising the error path in
   // RemoveSelectedPc.
   using(var blocker=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){
    f.RemoveSelectedPc();
    check(f.peers.Items.Count==2&&f.result.Text.Contains("Could not remove PC"),"A failed save keeps the PC visible and reports the problem");
   }
   f.Close();
  }
 }
 /// <summary>
 /// Simulates a key press on the editor by invoking Control's protected OnKeyDown through
 /// reflection, which raises its KeyDown handlers. It then pumps messages so focus and repaint
 /// effects take place.
 /// </summary>
 static void DescriptionKey(TextBox editor,Keys key){
  typeof(Control).GetMethod("OnKeyDown",System.Reflection.BindingFlags.Instance|
   System.Reflection.BindingFlags.NonPublic).Invoke(editor,new object[]{new KeyEventArgs(key)});
  Application.DoEvents();
 }
}}
