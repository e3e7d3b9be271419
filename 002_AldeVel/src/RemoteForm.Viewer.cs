/*
 * Connects to a remote peer by device number and manages the viewer window around that connection.
 * ConnectByNumber waits until no other operation is busy, resolves the number through the engine
 * or locally, refreshes status, selects the matching peer row, then hands off to OpenViewer.
 * OpenViewer asks the engine to connect and wires the viewer's reconnect, clipboard, file and
 * transfer callbacks. ViewerClosed clears the shared viewer field and tells the engine to stop
 * viewing. AutoAcceptFile receives incoming files without prompting when the peer's policy allows
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel {
 public sealed partial class RemoteForm : Form {
  async void AutoAcceptFile(FileTransfer file){
   try{
    if(FileAccessPolicy.Mode(file.peerId)==FileAccessPolicy.AcceptAttended){
     // The file is saved to the policy's receive path for its name.
     await AcceptFile(file.id,FileAccessPolicy.ReceivePath(file.name),true);
    }
   }catch(Exception e){
    // On failure the transfer is cancelled and the error shown.
    Task cancel=CancelFile(file.id);
    ShowError("Could not automatically receive file: "+e.Message);
   }
  }
  async void ConnectNumberClick(Object s,EventArgs e)=>await ConnectByNumber();
  async void NumberToConnectKeyDown(object s,KeyEventArgs e){
   if(e.KeyCode==Keys.Return){
    e.Handled=true;e.SuppressKeyPress=true;
    if(connectNumber.Enabled)await ConnectByNumber();
   }
  }
  async Task ConnectByNumber(){
   while(busy&&!closing)await Task.Delay(25);
   if(closing||engine==null)return;
   // Only one viewer is kept, so a second connect just brings the existing window forward.
   if(viewer!=null){viewer.Activate();return;}
   String entered=numberToConnect.Text;
   await Action(async()=>{
    DeviceNumbers.Normalize(entered);
    Render(await engine.Call<Snapshot>(new{command="status"}));
    Peer peer=PublicNetwork?
     await engine.Call<Peer>(new{command="resolve-number",number=DeviceNumbers.Normalize(entered)}):
     DeviceNumbers.Resolve(entered,current);
    String selected="node:"+peer.peerId;
    RestorePcToList(peer.peerId);
    Render(await engine.Call<Snapshot>(new{command="status"}));
    numberToConnect.Text=DeviceNumbers.For(peer.peerId);
    IEnumerator rows=peers.Items.GetEnumerator();
    // Row tags use the same "node:" prefix as the selected string, so exactly the resolved peer's
    // row ends up selected and scrolled into view.
    try{while(rows.MoveNext()){ListViewItem item=(ListViewItem)rows.Current;item.Selected=(String)item.Tag==selected;if(item.Selected)item.EnsureVisible();}}finally{if(rows is IDisposable)((IDisposable)rows).Dispose();}
    result.Text="Connecting to "+peer.name+" ("+DeviceNumbers.For(peer.peerId)+")...";
    await OpenViewer(selected);
   });
  }
  async Task OpenViewer(string connectedTarget){
   ViewInfo connection=await engine.Call<ViewInfo>(new{command="connect",peer=connectedTarget});
   if(closing)return;
   viewer=new ViewerWindow(engine,ViewerClosed,null);
   // Reconnecting stops the current view first and refuses to continue if the viewer closed during
   // that wait.
   viewer.Reconnect=async delegate(){
    CancelClipboard();
    await engine.Call<ViewInfo>(new{command="view-stop"});
    if(closing||viewer==null||viewer.IsDisposed)throw new InvalidOperationException("The viewer has closed.");
    return await engine.Call<ViewInfo>(new{command="connect",peer=connectedTarget});
   };
   viewer.ClipboardTransfer=BeginClipboard;
   ConnectClipboardViewer();
   viewer.SendFile=async delegate{await SendFileTo(connectedTarget,null);};
   viewer.OpenTransfers=delegate{ShowTransfers();};
   viewer.Show();UpdateButtons();
  }
  async void ViewerClosed(){
   // The viewer field is cleared before the closing check, so a later connect opens a fresh
   // window.
   CancelClipboard();viewer=null;if(closing)return;
   try{await engine.Call<ViewInfo>(new{command="view-stop"});}catch(Exception e){ShowError(e.Message);}UpdateButtons();
  }
 }
}
