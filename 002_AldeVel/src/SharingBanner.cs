/*
 * Shows a borderless, always-on-top toolbar along the top of the display being shared, with the
 * peer's name, the current permission, and buttons to stop sharing, stop remote control, pin the
 * bar and drag it sideways. A 100 ms timer collapses the bar to a small reveal button after idle
 * time and expands it again on hover. The pin state and horizontal position are saved to a
 * preference file and read back on construction. InputRules holds fixed rules for checking
 * incoming input events and mapping points between a letterboxed viewer image, the 0–65535
 * normalized range and the host desktop.
 */
using System;
using System.Drawing;
using System.Security.Principal;
using System.Windows.Forms;

namespace AldeVel{
public sealed class SharingBanner:Form{
 readonly Timer hideTimer=new Timer{Interval=100};
 readonly Button pin=new ViewerGlyphButton("pin"),reveal=new ThemeButton{Text="●  Sharing screen",AccessibleName="Sharing screen — show controls"};Control expanded;Rectangle sharingDisplay;Size expandedSize;
 bool pinned,collapsed,dragging,customPosition;double position=.5;int dragX,dragLeft;
 DateTime lastUse=DateTime.UtcNow,hoverSince=DateTime.MinValue;readonly Label permission=new Label();readonly Label heading=new Label();
 readonly Button stopControl=new ViewerGlyphButton("stop");readonly string peerName;readonly ToolTip tips=new ToolTip();
string PreferencePath=>System.IO.Path.Combine(Engine.Root,"sharing-toolbar.txt");
/// <summary>
/// Writes two lines: "1" or "0" for the pin, then the position as an invariant-culture number.
/// Failures are logged and never thrown.
/// </summary>
void SaveToolbar(){try{System.IO.Directory.CreateDirectory(Engine.Root);System.IO.File.WriteAllText(PreferencePath,(pinned?"1":"0")+"\n"+position.ToString(System.Globalization.CultureInfo.InvariantCulture));}catch(Exception ex){SessionLog.Write("sharing toolbar",ex.Message);}}
/// <summary>
/// The saved values are applied only when there are exactly two lines and a finite number;
/// otherwise the defaults stay. The position is clamped to 0..1, and a value within .0001 of .5
/// counts as no custom position. UpdatePin runs even when reading fails.
/// </summary>
void LoadToolbar(){try{var lines=System.IO.File.ReadAllLines(PreferencePath);double saved;if(lines.Length==2&&double.TryParse(lines[1],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out saved)&&!double.IsNaN(saved)&&!double.IsInfinity(saved)){pinned=lines[0]=="1";position=Math.Max(0,Math.Min(1,saved));customPosition=Math.Abs(position-.5)>.0001;}}catch{}UpdatePin();}
void UpdatePin(){pin.ForeColor=pinned?AppTheme.Accent:AppTheme.Muted;pin.AccessibleName=pinned?"Unpin sharing toolbar":"Pin sharing toolbar";tips.SetToolTip(pin,pinned?"Unpin to hide automatically":"Keep sharing controls visible");pin.Invalidate();}
/// <summary>
/// Without a custom position, the bar sits right of centre. For example, a 1920-wide display and an
/// 800-wide bar give max 1120 and left = min(1120, 560+180) = 740. When collapsed, the bar touches
/// the display top; otherwise it sits 12 px below it.
/// </summary>
void PositionToolbar(){int width=ClientSize.Width,max=Math.Max(0,sharingDisplay.Width-width),left=customPosition?(int)(max*position):Math.Min(max,max/2+180);Location=new Point(sharingDisplay.Left+left,sharingDisplay.Top+(collapsed?0:12));}
void ExpandToolbar(){collapsed=false;hoverSince=DateTime.MinValue;lastUse=DateTime.UtcNow;reveal.Visible=false;ClientSize=expandedSize;expanded.Visible=true;PositionToolbar();}
/// <summary>
/// Pinning or dragging keeps lastUse current, so the bar never collapses. While collapsed, the
/// pointer must stay over the bar for 250 ms to expand it, and leaving resets that wait. While
/// expanded, hovering or holding any mouse button counts as use. After 2.5 s without use, the bar
/// shrinks to at most 190×30.
/// </summary>
void TickToolbar(DateTime now,Point pointer){bool over=Bounds.Contains(pointer);if(pinned||dragging)lastUse=now;else if(collapsed){if(over){if(hoverSince==DateTime.MinValue)hoverSince=now;if((now-hoverSince).TotalMilliseconds>=250)ExpandToolbar();}else hoverSince=DateTime.MinValue;}else if(over||Control.MouseButtons!=MouseButtons.None)lastUse=now;else if((now-lastUse).TotalSeconds>=2.5){collapsed=true;expanded.Visible=false;ClientSize=new Size(Math.Min(sharingDisplay.Width,190),30);reveal.Visible=true;PositionToolbar();}}
 public SharingBanner(string peer,Rectangle display,Action stop,Action stopInput=null){
  // The width is the display width less 32, kept within 580..800.
  AppTheme.Apply(this);peerName=peer;Text="AldeVel - Sharing your screen";ClientSize=new Size(Math.Min(800,Math.Max(580,display.Width-32)),76);
  // This centred start location is replaced by PositionToolbar once the saved preferences are
  // loaded.
  FormBorderStyle=FormBorderStyle.None;TopMost=true;ShowInTaskbar=true;StartPosition=FormStartPosition.Manual;Location=new Point(display.Left+Math.Max(0,(display.Width-Width)/2),display.Top+12);
  BackColor=AppTheme.Navy;Font=new Font("Segoe UI",10);sharingDisplay=display;
  var bar=new ViewerFloatingBar{Dock=DockStyle.Fill,Padding=new Padding(12)};expanded=bar;Controls.Add(bar);
  var grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1,BackColor=AppTheme.Navy,Margin=Padding.Empty};
  grid.RowStyles.Add(new RowStyle(SizeType.Percent,100));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,54));
  grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,136));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,156));
  bar.Controls.Add(grid);
  var logo=new Panel{Dock=DockStyle.Fill,BackColor=AppTheme.Navy,Margin=Padding.Empty};
  logo.Paint+=(s,e)=>IconArtwork.DrawLogo(e.Graphics,new RectangleF(2,9,40,30),AppTheme.Accent,AppTheme.Ink);
  grid.Controls.Add(logo,0,0);
  var text=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=new Padding(0,2,10,2)};
  text.RowStyles.Add(new RowStyle(SizeType.Absolute,24));text.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  grid.Controls.Add(text,1,0);
  heading.Text="Sharing your screen";heading.Font=new Font("Segoe UI",11,FontStyle.Bold);heading.ForeColor=AppTheme.Ink;heading.Dock=DockStyle.Fill;heading.Margin=Padding.Empty;text.Controls.Add(heading);
  permission.Dock=DockStyle.Fill;permission.Font=new Font("Segoe UI",9);permission.ForeColor=AppTheme.Muted;permission.Margin=Padding.Empty;permission.AutoEllipsis=true;text.Controls.Add(permission);
  var disconnect=new ViewerGlyphButton("disconnect"){Text="Stop sharing",AccessibleName="Stop sharing",Dock=DockStyle.Fill,Margin=new Padding(6,6,0,6)};
  disconnect.Click+=(s,e)=>stop();grid.Controls.Add(disconnect,3,0);tips.SetToolTip(disconnect,"End screen sharing and remote control");
  stopControl.Text="Stop control";stopControl.AccessibleName="Stop remote control";stopControl.Dock=DockStyle.Fill;stopControl.Margin=new Padding(6,6,0,6);
  stopControl.Click+=(s,e)=>{if(stopInput!=null)stopInput();};grid.Controls.Add(stopControl,2,0);
  tips.SetToolTip(stopControl,"Stop control; screen viewing continues (Ctrl+Shift+F12)");
  // After these two styles, the columns run: logo 54, text fill, stop control 136, stop sharing
  // 156, pin 40 and grip 24.
  grid.ColumnCount=6;grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,40));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,24));
  pin.Dock=DockStyle.Fill;pin.Margin=new Padding(4,6,0,6);grid.Controls.Add(pin,4,0);
  // Toggling the pin also expands the bar, so unpinning while collapsed does not leave it hidden.
  pin.Click+=(s,e)=>{pinned=!pinned;UpdatePin();ExpandToolbar();SaveToolbar();};
  var grip=new Label{Text="⋮⋮",ForeColor=AppTheme.Muted,TextAlign=ContentAlignment.MiddleCenter,Dock=DockStyle.Fill,Cursor=Cursors.SizeWE};grid.Controls.Add(grip,5,0);
  tips.SetToolTip(grip,"Drag sharing bar left or right");
  grip.MouseDown+=(s,e)=>{if(e.Button!=MouseButtons.Left)return;dragging=true;dragX=Cursor.Position.X;dragLeft=Left;grip.Capture=true;};
  // The new left edge equals the start left plus the cursor's travel, given as a fraction of the
  // free width. For example, with max 1120, start left 740 and +112 px, the position becomes
  // 852/1120 ≈ 0.761. With no free width, the position stays .5.
  grip.MouseMove+=(s,e)=>{if(!dragging)return;customPosition=true;int max=Math.Max(0,sharingDisplay.Width-Width);position=max==0?.5:Math.Max(0,Math.Min(1,(dragLeft+Cursor.Position.X-dragX-sharingDisplay.Left)/(double)max));PositionToolbar();};
  // Losing mouse capture also ends the drag, but only a normal release saves the position.
  grip.MouseUp+=(s,e)=>{dragging=false;grip.Capture=false;lastUse=DateTime.UtcNow;SaveToolbar();};grip.MouseCaptureChanged+=(s,e)=>{dragging=false;lastUse=DateTime.UtcNow;};
  DialogDesign.Button(reveal,false,false);reveal.MinimumSize=Size.Empty;reveal.ForeColor=AppTheme.Accent;reveal.Dock=DockStyle.Fill;reveal.Visible=false;
  Controls.Add(reveal);
  reveal.Click+=(s,e)=>ExpandToolbar();tips.SetToolTip(reveal,"Screen sharing is active. Click to show Stop sharing and other controls.");
  // The expanded size is recorded now and again in Shown, so a collapse restores the size the form
  // has once it is displayed.
  expandedSize=ClientSize;
  LoadToolbar();
  PositionToolbar();
  Shown+=(s,e)=>{expandedSize=ClientSize;lastUse=DateTime.UtcNow;hideTimer.Start();};
  hideTimer.Tick+=(s,e)=>TickToolbar(DateTime.UtcNow,Cursor.Position);FormClosed+=(s,e)=>{hideTimer.Dispose();tips.Dispose();};
  // The banner starts view-only with Stop control disabled, until the caller reports that control
  // is enabled.
  SetControl(false);
 }
 public void SetControl(bool enabled){
  stopControl.Enabled=enabled;
  string text=(enabled?"Control enabled · ":"View only · ")+peerName;
  // The label is only reassigned when its text changes; the tooltip is always refreshed.
  if(permission.Text!=text)permission.Text=text;tips.SetToolTip(permission,text);
 }
}

/// <summary>
/// Plain property bags for control state and host input; the only rules applied to them here are
/// those in InputRules.Valid.
/// </summary>
public sealed class ControlInfo{public bool secureAttention{get;set;}public bool windowsKeys{get;set;}public long revision{get;set;}public string reason{get;set;}public bool allowed{get;set;}public string requested{get;set;}public string epoch{get;set;}}
public sealed class InputEvent{public string kind{get;set;}public int x{get;set;}public int y{get;set;}public int key{get;set;}public int button{get;set;}public bool down{get;set;}public int delta{get;set;}}
public sealed class HostInput{public bool switching{get;set;}public string reason{get;set;}public bool allowed{get;set;}public string epoch{get;set;}public InputEvent[] events{get;set;}}
/// <summary>Pure coordinate and event rules.</summary>
public static class InputRules{
 /// <summary>
 /// Accepts only the listed key-code ranges and single codes; every other code is rejected.
 /// </summary>
 public static bool AllowedKey(int k){return (k>=48&&k<=57)||(k>=65&&k<=90)||(k>=96&&k<=135)||(k>=160&&k<=165)||(k>=186&&k<=192)||(k>=219&&k<=223)||k==226||k==8||k==9||k==13||k==27||(k>=16&&k<=20)||(k>=32&&k<=40)||k==45||k==46||k==91||k==92||k==144||k==145;}
 /// <summary>
 /// Every kind requires x and y within 0..65535. Key and release events must also have both at
 /// zero.
 /// </summary>
 public static bool Valid(InputEvent e){if(e==null||e.x<0||e.x>65535||e.y<0||e.y>65535)return false;
  switch(e.kind){case "move":return e.key==0&&e.button==0&&!e.down&&e.delta==0;case "button":return e.key==0&&e.button>=1&&e.button<=3&&e.delta==0;
  // A button event may be pressed or released and needs a button of 1 to 3. A wheel event needs a
  // non-zero delta within ±1200. Unknown or null kinds fail.
  case "wheel":return e.key==0&&e.button==0&&!e.down&&e.delta!=0&&e.delta>=-1200&&e.delta<=1200;case "key":return AllowedKey(e.key)&&e.x==0&&e.y==0&&e.button==0&&e.delta==0;case "release":return e.x==0&&e.y==0&&e.key==0&&e.button==0&&!e.down&&e.delta==0;default:return false;}}
 /// <summary>
 /// Fits the image into the viewport while keeping its aspect ratio, and centres it. For example, a
 /// 1000×600 viewport and a 1920×1080 image give scale 0.5208 and the rectangle (0,19,1000,562).
 /// Any dimension below 1 yields Rectangle.Empty.
 /// </summary>
 public static Rectangle ImageRect(Size viewport,Size image){if(viewport.Width<1||viewport.Height<1||image.Width<1||image.Height<1)return Rectangle.Empty;double scale=Math.Min(viewport.Width/(double)image.Width,viewport.Height/(double)image.Height);int w=Math.Max(1,(int)(image.Width*scale)),h=Math.Max(1,(int)(image.Height*scale));return new Rectangle((viewport.Width-w)/2,(viewport.Height-h)/2,w,h);}
 /// <summary>
 /// Without clamp, points outside the image rectangle fail. With clamp, they are pulled to the
 /// nearest edge pixel. The first and last pixels map to 0 and 65535, and a one-pixel dimension
 /// maps to 0.
 /// </summary>
 public static bool MapViewer(Point point,Size viewport,Size image,bool clamp,out Point normalized){normalized=Point.Empty;var r=ImageRect(viewport,image);if(r.IsEmpty||(!clamp&&!r.Contains(point)))return false;int x=Math.Max(r.Left,Math.Min(r.Right-1,point.X)),y=Math.Max(r.Top,Math.Min(r.Bottom-1,point.Y));normalized=new Point(r.Width==1?0:(int)Math.Round((x-r.Left)*65535.0/(r.Width-1)),r.Height==1?0:(int)Math.Round((y-r.Top)*65535.0/(r.Height-1)));return true;}
 /// <summary>
 /// Converts a normalized point to a pixel on the shared display, then renormalizes it over the
 /// whole desktop. For example, display (1920,0,1920,1080) inside desktop (0,0,3840,1080) turns X 0
 /// into pixel 1920 and then 32776. Out-of-range input, or a display not inside the desktop, throws
 /// an IOException.
 /// </summary>
 public static Point MapHost(Point normalized,Rectangle display,Rectangle desktop){if(normalized.X<0||normalized.X>65535||normalized.Y<0||normalized.Y>65535||display.Width<1||display.Height<1||desktop.Width<2||desktop.Height<2||!desktop.Contains(display))throw new System.IO.IOException("Invalid shared display coordinates.");double displayX=display.Left+Math.Round(normalized.X*(display.Width-1)/65535.0),displayY=display.Top+Math.Round(normalized.Y*(display.Height-1)/65535.0);return new Point((int)Math.Round((displayX-desktop.Left)*65535.0/(desktop.Width-1)),(int)Math.Round((displayY-desktop.Top)*65535.0/(desktop.Height-1)));}
}
}
