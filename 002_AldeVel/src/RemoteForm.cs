using Microsoft.Win32;
using System;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
namespace AldeVel {
 public sealed partial class RemoteForm : Form {
  async Task Poll() {
   while(!IsDisposed) {
    engine=Engine.IsInstalled?new Engine():null;
    if(engine==null) ApplySnapshot(null);
    while(engine!=null) { await PollStatus(() => Task.Run(() => engine.ReadStatus())); if(current==null||current.state=="Disabled") break; }
    await Task.Delay(600);
   }
  }
  async Task PollStatus(Func<Task<Snapshot>> readStatus) {
   while(!IsDisposed) {
    racesRequested=trafficActive=controlActive=false;
    foreach(SharedStream stream in previewSources.Values) UpdateAudioRequest(stream);
    foreach(var item in previewSources) if(previewRequested.Contains(item.Key)) racesRequested=racesRequested||item.Value.Mode=="public"||!item.Value.Direct;
    foreach(var item in audioSources) if(audioRequested.Contains(item.Key)) controlActive=controlActive||item.Value.Control||!item.Value.Direct;
    Snapshot s = null;
    try { s=await readStatus(); }
    catch { s=current; }
    if(s==null||IsDisposed) return;
    s.races=racesRequested; s.traffic=trafficActive; s.control=controlActive;
    if(!ReferenceEquals(ActiveButton,this)) UpdateQuickSupport(s);
    else { ApplySnapshot(s); await EnsureQuickSupport(s); }
    try { await Task.Delay(500).ConfigureAwait(false); }
    catch(ObjectDisposedException) { return; }
   }
  }
  void UpdateIncomingButtons(bool hostOwns) {
  }
  void UpdateButtons() { createSupportInvitation.Enabled=!QuickSupport.Active&&engine!=null&&!busy&&current!=null&&current.state=="Running"; bool installed=current!=null && current.state!="Offline"; bool running=current!=null && current.state=="Running"; start.Enabled=!busy&&!installed; pcName.Enabled=!installed&&!busy; stop.Enabled=installed && !busy; signIn.Visible=false; if(signIn.Parent is TableLayoutPanel topBar) { float signInWidth=(PublicNetwork?0:110)*DeviceDpi/96f; if(topBar.ColumnStyles[4].Width!=signInWidth) topBar.ColumnStyles[4].Width=signInWidth; } signIn.Enabled=false; requestView.Enabled=running && !busy && viewer==null && !string.IsNullOrEmpty(target.Text) && peers.SelectedItems.Count==1 && (PublicNetwork || peers.SelectedItems[0].SubItems[1].Text=="Online"); refresh.Enabled=installed && !busy; trustedButton.Enabled=trusted != null; trustedButton.Text="Access permissions"; UpdateIncomingButtons(Engine.IsInstalled&&HostAvailability.OwnsIncoming(current==null?null:current.peerId)); connectNumber.Enabled=running&&!busy&&viewer==null&&!string.IsNullOrWhiteSpace(numberToConnect.Text); UpdateFileButtons(); }
  internal static string PeerStatus(Peer p,string mode) { return mode=="public" ? (p.presence=="online"?"Online":p.presence=="offline"?"Offline":p.presence=="checking"?"Checking...":"Unknown") : p.online ? "Online" : "Offline"; }
  public void Render(Snapshot s) { if(trusted!=null) removedPcs=new PcDescriptionStore(Path.Combine(Engine.Root,"removed-pcs.json"),"PC descriptions");
   current=s; RenderTray(s);
   string deviceNumberText=string.IsNullOrEmpty(s.peerId)?"Connect to see your number":DeviceNumbers.For(s.peerId); if(deviceNumber.Text!=deviceNumberText) deviceNumber.Text=deviceNumberText; copyNumber.Enabled=!string.IsNullOrEmpty(s.peerId);
   bool running=s.state=="Running"; state.Text=running ? "Connected" : s.state=="NeedsLogin" ? "Sign-in needed" : s.state=="NeedsMachineAuth" ? "Device approval needed" : s.state; state.ForeColor=running ? AppTheme.Success : muted;
   string hint=running ? (s.requestsPaused ? "Incoming requests are paused." : "") : s.state=="Offline" ? "Click Connect network to go online." : "Connecting to the AldeVel service...";if(!string.IsNullOrEmpty(s.listenerError)) hint=s.listenerError; else if(running&&s.health!=null&&s.health.Length>0) hint=s.health[0]; if(s.requestsPaused) hint="Incoming connections paused. Resume in Access permissions.";
   bool healthy=running&&!s.requestsPaused&&string.IsNullOrEmpty(s.listenerError)&&(s.health==null||s.health.Length==0);hint=connectionHint.Select(hint,s.peerId,healthy,connectionHintClock.ElapsedMilliseconds); if(detail.Text!=hint) detail.Text=hint;
   UpdateDeviceSections(s);
   StringBuilder key=new StringBuilder(androidSection.ToString()+pcSearch.Text); foreach(Peer p in s.peers??new Peer[0]) if(!IsPcRemoved(p.peerId)&&MatchesPcSearch(p)) key.Append(p.peerId).Append('|').Append(p.ip).Append('|').Append(p.name).Append('|').Append(p.os).Append('|').Append(p.online).Append('|').Append(PeerStatus(p,s.mode)).Append(';');
   if(editingDescriptionId==null&&!Equals(peers.Tag,key.ToString()))
   { string selected=target.Text; refreshingPeers=true; peers.BeginUpdate();
    try { peers.Items.Clear();
    foreach(Peer p in s.peers??new Peer[0]) {
     if(IsPcRemoved(p.peerId)||!MatchesPcSearch(p)) continue;
     ListViewItem row=new ListViewItem(new[]{p.name,PeerStatus(p,s.mode),DeviceNumbers.For(p.peerId),"",""}) { ImageIndex=IsAndroid(p)?1:0, Tag=string.IsNullOrEmpty(p.peerId)?"":"node:"+p.peerId }; PaintDescription(row,p.peerId); peers.Items.Add(row); if((string)row.Tag==selected&&!string.IsNullOrEmpty(selected)) row.Selected=true;
    } peers.Tag=key.ToString(); } finally { try { peers.EndUpdate(); } finally { refreshingPeers=false; } target.Text=peers.SelectedItems.Count==1?(string)peers.SelectedItems[0].Tag:""; }} emptyPeers.Visible=peers.Items.Count==0; peers.Visible=peers.Items.Count>0;
   RenderScreens(s); UpdateConsoleSharing(s); RenderClipboard(s); RenderFiles(s.files); RenderChats(s.chats);
   UpdateButtons(); UpdateSelectedDeviceSummary(); UpdateHostStartNotice();
  }
  public void Preview(string file) { CreateControl(); Show(); Application.DoEvents(); using(var bmp=new Bitmap(Width,Height)) { DrawToBitmap(bmp,new Rectangle(0,0,Width,Height)); bmp.Save(file,System.Drawing.Imaging.ImageFormat.Png); } Hide(); }
  void InitializeSupportInvitations(){ optionsMenu.Items.Insert(0,new ToolStripMenuItem("Create support invitation",null,async(s,e)=>await StartSupportInvitation())); createSupportInvitation.Click+=(s,e)=>optionsMenu.Items[0].PerformClick(); }
  void ConfigureQuickSupport(){ this.Text="MB Quick Support"; this.MinimumSize=new Size(540,330); ClientSize=new Size(600,350); closeToTrayEnabled=false; foreach(Control c in this.Controls) c.Visible=false;
   TableLayoutPanel panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),RowCount=4,ColumnCount=1,BackColor=AppTheme.Navy}; foreach(int height in new[]{65,78,90,55}) panel.RowStyles.Add(new RowStyle(SizeType.Absolute,height)); this.Controls.Add(panel); panel.BringToFront();
   panel.Controls.Add(new Label{Text="MB Quick Support",Font=new Font("Segoe UI",22,FontStyle.Bold),ForeColor=AppTheme.Accent,Dock=DockStyle.Fill}); panel.Controls.Add(new Label{Text="Support PC: "+QuickSupport.Ticket.ownerName+"\r\nNumber: "+QuickSupport.Ticket.owner+"\r\nAccess requires your approval. Close this window to end it.",Dock=DockStyle.Fill}); supportStatus=new Label{Text="Connecting to the support service…",Dock=DockStyle.Fill}; panel.Controls.Add(supportStatus); ThemeButton end=new ThemeButton{Text="End support",Dock=DockStyle.Fill}; end.Click+=(s,e)=>ExitApplication(); panel.Controls.Add(end);
   supportTimer=new System.Windows.Forms.Timer{Interval=1500}; supportTimer.Tick+=async(s,e)=>await EnsureQuickSupport(); supportTimer.Start(); FormClosed+=(s,e)=>supportTimer.Dispose(); }
  async Task<ChatConversation[]> ChatExchange(string targetPc,string text,bool open) { var pcs=GetPcDescriptions(targetPc)[targetPc]; return await Task.Run(()=>engine.ChatExchange(targetPc,pcs,text,open&&ActiveForm==this)); }
  void ShowChatInbox(){ if(chatInbox==null||chatInbox.IsDisposed){ chatInbox=new ChatInboxWindow(id=>OpenChatPeer(id),async id=>{ var pcs=GetPcDescriptions(id)[id]; await Task.Run(()=>engine.MarkChatRead(pcs,latestChats[id])); chatRead.Read(latestChats[id]); UpdateChatBadges(); }); chatInbox.Show(); } else chatInbox.Activate(); chatInbox.Render(latestChats.Values,chatRead); }
  async Task OpenChatPeer(string id){ Peer peer=current.peers.FirstOrDefault(p=>p.peerId==id); try { if(peer!=null) RenderChats(await ChatExchange(id,"",true)); ShowChat(latestChats[id],false); } catch(Exception ex){ Fail(ex); } }
  void RefreshChatNotification(){ ulong unread=0; foreach(ChatConversation c in latestChats.Values) unread+=chatRead.Unread(c.peerId)+(c.pending?1UL:0); incomingChatsButton.Text="Incoming chats"+(unread>0?" ("+unread+")":""); if(trayIcon!=null){ if(unread>0&&unreadChatIcon==null) using(Bitmap bitmap=new Bitmap(32,32)) using(Graphics g=Graphics.FromImage(bitmap)){ g.Clear(Color.Transparent); IconArtwork.DrawUnread(g,new Rectangle(0,0,32,32)); IntPtr h=bitmap.GetHicon(); try { unreadChatIcon=(Icon)Icon.FromHandle(h).Clone(); } finally { DestroyIcon(h); } } Icon icon=unread>0?unreadChatIcon:AppTheme.Icon; if(!ReferenceEquals(trayIcon.Icon,icon)) trayIcon.Icon=icon; if(unread>0) trayIcon.Text="AldeVel - "+unread+" unread chats / requests"; } if(chatInbox!=null&&!chatInbox.IsDisposed) chatInbox.Render(latestChats.Values,chatRead); }
  bool CanChatRow(ListViewItem row) { return !closing&&!androidSection&&row!=null&&((engine!=null&&!busy&&current!=null&&current.state=="Running"&&row.SubItems[1].Text=="Online")||latestChats.ContainsKey((row.Tag as string??"").Replace("node:",""))); }
  void InitializeChatButtons() { peers.Columns.Add("Chat",88); peers.DrawSubItem+=(s,e)=>{ if(e.ColumnIndex!=4)return; var r=Rectangle.Inflate(e.Bounds,-7,-7); if(r.Width<20)return; bool enabled=CanChatRow(e.Item); e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; using(var p=IconArtwork.Rounded(r,6)) using(var b=new System.Drawing.Drawing2D.LinearGradientBrush(r,Color.FromArgb(17,52,88),Color.FromArgb(11,33,57),90f)) using(var border=new Pen(enabled?Color.FromArgb(71,116,157):AppTheme.Border)){e.Graphics.FillPath(b,p);e.Graphics.DrawPath(border,p);} TextRenderer.DrawText(e.Graphics,string.IsNullOrEmpty(e.SubItem.Text)?"Chat":e.SubItem.Text,peers.Font,r,enabled?AppTheme.Ink:AppTheme.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter); }; peers.MouseDown+=(s,e)=>{ var h=peers.HitTest(e.Location); chatActionClick=h.Item!=null&&h.SubItem!=null&&h.Item.SubItems.IndexOf(h.SubItem)==4; }; peers.MouseClick+=async(s,e)=>{ var h=peers.HitTest(e.Location); if(chatActionClick&&e.Button==MouseButtons.Left&&h.Item!=null) { chatActionClick=false; try{ await ChatPeer(h.Item,false); }catch(Exception ex){Fail(ex);} } }; peers.KeyDown+=async(s,e)=>{ if((e.KeyCode==Keys.Enter||e.KeyCode==Keys.Space)&&peers.SelectedItems.Count==1){ChatButton.PerformClick();e.Handled=true;}}; peers.ColumnWidthChanging+=(s,e)=>{ if(e.ColumnIndex==4){e.Cancel=true;e.NewWidth=88*Math.Max(96,peers.DeviceDpi)/96;}}; }
  void InitializeChat() {
   InitializeChatButtons();
   incomingChatsButton.Click+=(s,e)=>ShowChatInbox();
   try { chatSound=File.ReadAllText(Path.Combine(Engine.Root,"chat-sound.txt")).Trim()=="on"; } catch { }
   chatSoundOption=new ToolStripMenuItem("Chat notification sound"){CheckOnClick=true,Checked=chatSound}; chatSoundOption.Click+=(s,e)=>{ try{Engine.Protect(Engine.Root);File.WriteAllText(Path.Combine(Engine.Root,"chat-sound.txt"),chatSoundOption.Checked?"on":"off");chatSound=chatSoundOption.Checked;}catch(Exception ex){chatSoundOption.Checked=chatSound;ShowError(ex.Message);} };
   optionsMenu.Items.Add(new ToolStripMenuItem("Incoming chats",null,(s,e)=>ShowChatInbox())); optionsMenu.Items.Add(chatSoundOption);
   Disposed+=(s,e)=>{chatDing.Dispose();if(chatInbox!=null)chatInbox.Dispose();if(unreadChatIcon!=null)unreadChatIcon.Dispose();};
   contextChat=new ToolStripMenuItem("Chat…",null,async(s,e)=>{ if(descriptionMenu.SourceControl==peers) try{await ChatPeer(peers.SelectedItems[0],false);}catch(Exception ex){Fail(ex);} else try{await OpenChat();}catch(Exception ex){Fail(ex);} }); descriptionMenu.Items.Add(contextChat); descriptionMenu.Opening+=(s,e)=>contextChat.Enabled=CanOpenChat();
   FormClosed+=(s,e)=>{foreach(ChatWindow c in new List<ChatWindow>(chats.Values))c.Close();}; }
  bool CanOpenChat() { return !closing&&!androidSection&&peers.SelectedItems.Count==1&&(CanSendContextFile()||latestChats.ContainsKey((peers.SelectedItems[0].Tag as string??"").Replace("node:",""))); }
  async Task OpenChat() { ListViewItem row=peers.SelectedItems[0]; string id=(row.Tag as string??"").Replace("node:",""); if(CanSendContextFile()) { await ChatPeer(row,false); return; } try { RenderChats(await ChatExchange(id,"",true)); ShowChat(latestChats[id],false); } catch(Exception ex){Fail(ex);} }
  void ShowChat(ChatConversation c,bool incoming) { if(chats.TryGetValue(c.peerId,out var existing)&&!existing.IsDisposed){existing.Render(c);if(!incoming){ if(existing.WindowState==FormWindowState.Minimized)existing.WindowState=FormWindowState.Normal;existing.Activate();} return;} var window=new ChatWindow(c,async t=>await SendChat(c.peerId,t),incoming,async()=>{chatRead.Read(c);UpdateChatBadges();var pcs=GetPcDescriptions(c.peerId)[c.peerId];await Task.Run(()=>engine.MarkChatRead(pcs,c));}); chats[c.peerId]=window; window.FormClosed+=(s,e)=>chats.Remove(c.peerId); window.Activated+=async(s,e)=>{chatRead.Read(c);UpdateChatBadges();var pcs=GetPcDescriptions(c.peerId)[c.peerId];await Task.Run(()=>engine.MarkChatRead(pcs,c));}; window.Show(); }
  void RenderChats(ChatConversation[] items) { if(closing)return; bool show=!sessionBlocked&&ScreenGrab.Available(); bool play=false; foreach(ChatConversation c in items??new ChatConversation[0]) { if(latestChats.TryGetValue(c.peerId,out var known)&&known.revision>c.revision)continue; latestChats[c.peerId]=c; chatRead.Observe(c); bool visible=chats.TryGetValue(c.peerId,out var window)&&!window.IsDisposed&&window.Visible&&window.WindowState!=FormWindowState.Minimized; if(chatArrivals.Observe(c,visible)&&chatSound&&show)play=true; if(window!=null&&!window.IsDisposed) { window.Render(c); if(show&&visible) chatRead.Read(c); } } UpdateChatBadges(); if(play)chatDing.Play(); }
  void UpdateChatBadges() { foreach(ListViewItem item in peers.Items){ if(item.SubItems.Count<5)continue; string id=(item.Tag as string??"").Replace("node:",""); ulong unread=chatRead.Unread(id); string text=(latestChats.TryGetValue(id,out var conversation)&&conversation.pending?"Chat (?)":"Chat"+(unread>0?" ("+unread+")":"")); if(item.SubItems[4].Text!=text){item.SubItems[4].Text=text;peers.Invalidate(item.SubItems[4].Bounds);}} RefreshChatNotification(); }
  protected override void OnPaintBackground(PaintEventArgs e){ if(!SystemInformation.HighContrast&&ClientSize.Width>=1&&ClientSize.Height>=1){using(var b=new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle,Color.FromArgb(7,26,45),Color.FromArgb(4,19,34),32f))e.Graphics.FillRectangle(b,ClientRectangle);}else base.OnPaintBackground(e); }
  void PrepareStartupPresentation(){concealStartup=true;if(IsHandleCreated)ConcealStartupWindow();}
  protected override void OnHandleCreated(EventArgs e){if(concealStartup)ConcealStartupWindow();base.OnHandleCreated(e);}
  void ConcealStartupWindow(){startupCloaked=false;try{int cloaked=1;startupCloaked=StartupWindowAttribute(Handle,13,ref cloaked,sizeof(int))==0;}catch(DllNotFoundException){}catch(EntryPointNotFoundException){}if(!startupCloaked)Opacity=0;}
  protected override void OnShown(EventArgs e){base.OnShown(e);if(concealStartup&&!IsDisposed&&!closing)BeginInvoke(new Action(FinishStartupPresentation));}
  void FinishStartupPresentation(){if(IsDisposed||closing||!concealStartup)return;try{PerformLayout();if(Visible){Refresh();RedrawWindow(Handle,IntPtr.Zero,IntPtr.Zero,0x0585);}if(startupCloaked){try{DwmFlush();}catch(DllNotFoundException){}catch(EntryPointNotFoundException){}}}finally{concealStartup=false;if(!IsDisposed&&IsHandleCreated){if(startupCloaked){int visible=0;startupCloaked=false;if(StartupWindowAttribute(Handle,13,ref visible,sizeof(int))!=0)RecreateHandle();}if(Opacity!=1)Opacity=1;}}}
  void InitializeMainWindowPlacement(){Load+=(s,e)=>{try{string saved=desktopOptions==null?null:desktopOptions.LoadMainWindow();string[] parts=saved==null?new string[0]:saved.Split(',');int[] values=new int[5];bool valid=parts.Length==5;for(int i=0;valid&&i<5;i++)valid=Int32.TryParse(parts[i],out values[i]);if(valid&&values[0]>=-100000&&values[0]<=100000&&values[1]>=-100000&&values[1]<=100000&&values[2]>=200&&values[2]<=32768&&values[3]>=200&&values[3]<=32768&&(values[4]==0||values[4]==1)){Rectangle work=Screen.FromRectangle(new Rectangle(values[0],values[1],values[2],values[3])).WorkingArea;int width=Math.Max(MinimumSize.Width,Math.Min(values[2],work.Width));int height=Math.Max(MinimumSize.Height,Math.Min(values[3],work.Height));StartPosition=FormStartPosition.Manual;Bounds=new Rectangle(Math.Max(work.Left,Math.Min(values[0],work.Right-width)),Math.Max(work.Top,Math.Min(values[1],work.Bottom-height)),width,height);mainWindowMaximized=values[4]==1;if(mainWindowMaximized)WindowState=FormWindowState.Maximized;}}catch(Exception ex){SessionLog.Write("Main window",ex.Message);}mainWindowReady=true;};ResizeEnd+=(s,e)=>SaveMainWindowPlacement();SizeChanged+=(s,e)=>{if(mainWindowReady&&WindowState!=FormWindowState.Minimized){mainWindowMaximized=WindowState==FormWindowState.Maximized;SaveMainWindowPlacement();}};FormClosing+=(s,e)=>SaveMainWindowPlacement();}
  void SaveMainWindowPlacement(){if(!mainWindowReady||desktopOptions==null)return;Rectangle bounds=WindowState==FormWindowState.Normal?Bounds:RestoreBounds;if(bounds.Width<200||bounds.Height<200)return;try{desktopOptions.SaveMainWindow(String.Join(",",new[]{bounds.X.ToString(),bounds.Y.ToString(),bounds.Width.ToString(),bounds.Height.ToString(),mainWindowMaximized?"1":"0"}));}catch(Exception ex){SessionLog.Write("Main window",ex.Message);}}}
}
