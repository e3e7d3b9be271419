/*
 * Provides session logging through a bounded background writer, per-stage timing summaries, a
 * persisted list of trusted PCs and the two dialogs that grant or revoke that trust.
 * SessionLog.Write cleans and deduplicates a record, then hands it to a BackgroundLogQueue whose
 * thread-pool drain appends it to a rotating file under Engine.Root. PerformanceTiming groups
 * durations by stage and reports them through that same log. TrustedPcStore loads up to 100
 * validated entries from JSON; Remember, Remove and ReplaceAll build a new list, write it through
 * a temporary file and only then swap it in memory. QuickConsentWindow accepts or declines an
 * incoming connection, and TrustedPcWindow removes stored PCs through a caller-supplied forget
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AldeVel {
 /// <summary>
 /// Bounded FIFO with at most one drain work item at a time, tracked by the running flag under
 /// gate.
 /// </summary>
 internal sealed class BackgroundLogQueue {
  private readonly Action<string,string> sink; private readonly object gate=new object(); private readonly Queue<Tuple<string,string>> pending=new Queue<Tuple<string,string>>(); private readonly int capacity; private bool running;
  internal BackgroundLogQueue(Action<string,string> write, int limit=256){sink=write;capacity=limit;}
  /// <summary>
  /// When full, returns false and the record is dropped, so callers never wait on disk. Setting
  /// running inside the lock stops two enqueues from starting two drains, which keeps records in
  /// order.
  /// </summary>
  internal bool Enqueue(string root,string line){lock(gate){if(pending.Count>=capacity)return false;pending.Enqueue(Tuple.Create(root,line));if(!running){running=true;ThreadPool.QueueUserWorkItem(delegate{Drain();});}return true;}}
  /// <summary>
  /// The sink runs outside the lock so a slow write does not block Enqueue, and its exceptions are
  /// swallowed so one failure does not stop later records. Once empty, running is cleared and
  /// PulseAll wakes any Flush waiter.
  /// </summary>
  private void Drain(){while(true){Tuple<string,string> item;lock(gate){if(pending.Count==0){running=false;Monitor.PulseAll(gate);return;}item=pending.Dequeue();}try{sink(item.Item1,item.Item2);}catch{}}}
  /// <summary>
  /// Returns false once the budget runs out. Example: with 750 ms and 500 ms already elapsed, it
  /// waits at most 250 ms more. Monitor.Wait releases gate, so Drain can finish meanwhile.
  /// </summary>
  internal bool Flush(int milliseconds){Stopwatch watch=Stopwatch.StartNew();lock(gate){while(running){int remaining=milliseconds-(int)watch.ElapsedMilliseconds;if(remaining<=0)return false;Monitor.Wait(gate,remaining);}return true;}}
 }
 public static class SessionLog {
  public static bool Enabled=true; private static readonly object sync=new object(); private static readonly BackgroundLogQueue writer=new BackgroundLogQueue(delegate(string root,string line){Engine.Protect(root);string p=Path.Combine(root,"last-session.log");Rotate(p);File.AppendAllText(p,line);},256);
  /// <summary>
  /// Maps each action|detail signature to the UTC time it was last queued, used to suppress
  /// repeated failures.
  /// </summary>
  private static readonly Dictionary<string,DateTime> recent=new Dictionary<string,DateTime>();
  /// <summary>
  /// Gives pending records up to 750 ms to reach disk when the process exits.
  /// </summary>
  static SessionLog(){AppDomain.CurrentDomain.ProcessExit+=delegate{writer.Flush(750);};}
  /// <summary>
  /// The first record blocks the sink, so with capacity 2 the second and third are queued and the
  /// fourth is refused, and Flush(10) times out. The finally block releases the sink and drains
  /// before order is checked.
  /// </summary>
  internal static void TestBackgroundWriter(Action<bool,string> check){using(ManualResetEvent entered=new ManualResetEvent(false),release=new ManualResetEvent(false)){List<string> lines=new List<string>();Action<string,string> blocked=delegate(string root,string line){if(line=="first"){entered.Set();release.WaitOne(2000);}lines.Add(line);};BackgroundLogQueue queue=new BackgroundLogQueue(blocked,2);try{queue.Enqueue("fixture","first");check(entered.WaitOne(1000),"Background log writer starts independently");check(queue.Enqueue("fixture","second")&&queue.Enqueue("fixture","third")&&!queue.Enqueue("fixture","overflow"),"Blocked disk writer does not block callers or grow the queue without bound");check(!queue.Flush(10),"Shutdown flush has a bounded wait");}finally{release.Set();queue.Flush(3000);}check(lines.Count==3&&lines[0]=="first"&&lines[1]=="second"&&lines[2]=="third","Background logs retain enqueue order");
   // A sink that throws on one record must still write the next, so exactly one write is counted.
   int written=0;Action<string,string> fail=delegate(string root,string line){if(line=="bad")throw new IOException("test");Interlocked.Increment(ref written);};BackgroundLogQueue failingQueue=new BackgroundLogQueue(fail,256);failingQueue.Enqueue("fixture","bad");failingQueue.Enqueue("fixture","good");check(failingQueue.Flush(2000)&&written==1,"One log write failure does not stop subsequent records");}}
  /// <summary>
  /// Turns known message texts into short reason codes, and anything else becomes unspecified. Only
  /// the reason, type name and HResult as eight hex digits are logged, not the message itself.
  /// </summary>
  public static void Failure(string action,Exception error,string stage){string reason="unspecified";string message=error.Message;
   if(message=="Clipboard sharing requires active approved control.")reason="no-active-approved-control";
   else if(message=="The control session changed.")reason="control-session-changed";
   else if(message=="No clipboard reply")reason="helper-no-reply";
   else if(message=="Clipboard changed during text copy.")reason="clipboard-changed";
   Write(action,"stage="+stage+"; reason="+reason+"; type="+error.GetType().Name+"; hresult=0x"+error.HResult.ToString("X8"));}
  /// <summary>
  /// At 256 KiB the .3 file is deleted, .2 becomes .3, .1 becomes .2 and the current file becomes
  /// .1. This leaves at most three old files, and it runs on the drain thread before each append.
  /// </summary>
  internal static void Rotate(string path){if(!File.Exists(path)||new FileInfo(path).Length<262144L)return;string oldest=path+".3";if(File.Exists(oldest))File.Delete(oldest);for(int i=2;i>=1;i--)if(File.Exists(path+"."+i))File.Move(path+"."+i,path+"."+(i+1));File.Move(path,path+".1");}
  /// <summary>
  /// A null error gives an empty detail.
  /// </summary>
  public static void Write(string action,Exception error){Write(action,error==null?"":error.GetType().Name+": "+error.Message);}
  /// <summary>
  /// Line breaks become spaces so each record stays on one line, and detail is cut to 500
  /// characters. An action containing "failed" with the same detail within 30 seconds is dropped,
  /// and the map is cleared outright once it passes 128 entries. Engine.Root is read here at
  /// enqueue time, not when the record is written.
  /// </summary>
  public static void Write(string action,string detail){if(!Enabled)return;lock(sync){try{detail=(detail??"").Replace('\r',' ').Replace('\n',' '); if(detail.Length>500)detail=detail.Substring(0,500); string signature=action+"|"+detail; DateTime now=DateTime.UtcNow; DateTime previous; if(action.IndexOf("failed",StringComparison.OrdinalIgnoreCase)>=0&&recent.TryGetValue(signature,out previous)&&(now-previous).TotalSeconds<30)return; if(recent.Count>128)recent.Clear(); recent[signature]=now; writer.Enqueue(Engine.Root,DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz")+" | "+action+" | "+detail+Environment.NewLine);}catch{}}}
 }
 internal static class PerformanceTiming {
  /// <summary>
  /// Rejects NaN, infinite and negative values. The window opens at the first sample, and the first
  /// sample arriving 30000 ms or more later is counted, then a summary is returned and totals
  /// reset. Example: 10 ms at t=0 and 30 ms at t=30000 give count=2; meanMs=20.00; maxMs=30.00.
  /// </summary>
  internal sealed class Bucket { internal long Count; internal double Total; internal double Max; internal double Start; internal string Add(double value,double now){if(double.IsNaN(value)||double.IsInfinity(value)||value<0)return null;if(Count==0)Start=now;Count++;Total+=value;Max=Math.Max(Max,value);if(now-Start<30000)return null;string result=string.Format(System.Globalization.CultureInfo.InvariantCulture,"count={0}; meanMs={1:F2}; maxMs={2:F2}",Count,Total/Count,Max);Count=0;Total=0;Max=0;return result;}}
  private static readonly object gate=new object(); private static readonly Dictionary<string,Bucket> buckets=new Dictionary<string,Bucket>();
  /// <summary>
  /// Milliseconds from the high-resolution timestamp, only meaningful as a difference.
  /// </summary>
  internal static double Now(){return Stopwatch.GetTimestamp()*1000.0/Stopwatch.Frequency;}
  /// <summary>
  /// At most 16 stages are tracked, and samples for further new stages are ignored. The log write
  /// happens outside the lock.
  /// </summary>
  internal static void Record(string stage,double ms){string summary=null;lock(gate){Bucket bucket;if(!buckets.TryGetValue(stage,out bucket)){if(buckets.Count>=16)return;bucket=new Bucket();buckets.Add(stage,bucket);}summary=bucket.Add(ms,Now());}if(summary!=null)SessionLog.Write("performance",stage+"; "+summary);}
 }
 /// <summary>
 /// Lowercase property names are the JSON keys written and read by JavaScriptSerializer.
 /// </summary>
 public sealed class TrustedPc { public string peerId { get; set; } public string name { get; set; } public string display { get; set; } public int? sessionHours { get; set; } }
 public sealed class TrustedPcStore {
  private readonly string path; private readonly JavaScriptSerializer json=new JavaScriptSerializer(); private List<TrustedPc> entries=new List<TrustedPc>();
  /// <summary>
  /// A missing file gives an empty store. More than 100 entries discards the whole list, while
  /// invalid entries or repeated peerIds are skipped, keeping the first. Any exception, including
  /// the CheckFile size and reparse checks, leaves the store empty.
  /// </summary>
  public TrustedPcStore(string file=null){path=file??Path.Combine(Engine.Root,"trusted-pcs.json"); if(File.Exists(path)){try{CheckFile();List<TrustedPc> loaded=json.Deserialize<List<TrustedPc>>(File.ReadAllText(path));if(loaded!=null&&loaded.Count<=100)foreach(TrustedPc p in loaded)if(Valid(p)&&Find(p.peerId)==null)entries.Add(p);}catch{entries.Clear();}}}
  /// <summary>
  /// Rebuilds from disk under the same rules as the constructor, so an unreadable file empties the
  /// store.
  /// </summary>
  public void Reload(){entries=new TrustedPcStore(path).entries;}
  /// <summary>
  /// All or nothing: an invalid entry, a repeated peerId or a 101st entry throws before anything is
  /// saved.
  /// </summary>
  public void ReplaceAll(TrustedPc[] values){var result=new List<TrustedPc>(); foreach(TrustedPc p in values)if(!Valid(p)||result.Exists(delegate(TrustedPc x){return x.peerId==p.peerId;})||result.Count>=100)throw new IOException("Invalid access permissions.");else result.Add(p); Save(result);}
  /// <summary>
  /// Rejects reparse points and files over 64 KiB.
  /// </summary>
  private void CheckFile(){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||new FileInfo(path).Length>65536)throw new IOException("Invalid trusted-PC settings file.");}
  /// <summary>
  /// peerId and display must be non-blank and at most 200 characters, and name non-null and at most
  /// 300. sessionHours is either absent or one of AccessRules.Durations.
  /// </summary>
  private static bool Valid(TrustedPc p){return p!=null&&!String.IsNullOrWhiteSpace(p.peerId)&&p.peerId.Length<=200&&!String.IsNullOrWhiteSpace(p.display)&&p.display.Length<=200&&p.name!=null&&p.name.Length<=300&&(!p.sessionHours.HasValue||Array.IndexOf(AccessRules.Durations,p.sessionHours.Value)>=0);}
  /// <summary>
  /// A fresh array on each call, though the TrustedPc objects in it are the stored instances.
  /// </summary>
  public TrustedPc[] All { get { return entries.ToArray(); } }
  /// <summary>
  /// Ordinal match; a null or empty id finds nothing.
  /// </summary>
  public TrustedPc Find(string id) { if(String.IsNullOrEmpty(id))return null; return entries.Find(delegate(TrustedPc p){return String.Equals(p.peerId,id,StringComparison.Ordinal);}); }
  /// <summary>
  /// The temporary file sits in the target directory, then replaces or becomes the target. entries
  /// changes only after the write succeeds, and finally deletes any leftover temporary file.
  /// </summary>
  private void Save(List<TrustedPc> updated) { if(!Directory.Exists(Path.GetDirectoryName(path)))Engine.Protect(Path.GetDirectoryName(path)); if(File.Exists(path))CheckFile();string temporary=Path.Combine(Path.GetDirectoryName(path),Guid.NewGuid().ToString("N")+".tmp");try{File.WriteAllText(temporary,json.Serialize(updated)); if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path); entries=updated; } finally { if(File.Exists(temporary))File.Delete(temporary); } }
  /// <summary>
  /// Replaces any entry with the same id, which drops its sessionHours. The 100 limit is checked
  /// after that removal, so re-remembering a PC in a full list still works.
  /// </summary>
  public void Remember(string id,string name,string display){TrustedPc p=new TrustedPc{peerId=id,name=name,display=display};if(!Valid(p))throw new IOException("That PC could not be identified for future connections.");var updated=new List<TrustedPc>(entries);updated.RemoveAll(delegate(TrustedPc x){return x.peerId==id;});if(updated.Count>=100)throw new IOException("Remove an old trusted PC before adding another.");updated.Add(p);Save(updated);}
  /// <summary>
  /// Saves even when the id is absent.
  /// </summary>
  public void Remove(string id){var updated=new List<TrustedPc>(entries);updated.RemoveAll(delegate(TrustedPc p){return p.peerId==id;});Save(updated);}
  // Forgetting a trusted PC also ends the connection it may hold through that trust (revoked gets this store's epoch and revision).
  private readonly string epoch=Guid.NewGuid().ToString("N");private long revision;
  /// <summary>
  /// Returns false for an unknown id. Each successful forget increments revision, and the revoked
  /// task is handed to TaskCapture.Catch instead of being awaited.
  /// </summary>
  public bool Forget(string id,Func<string,long,Task> revoked){if(Find(id)==null)return false;Remove(id);revision++;if(revoked!=null)TaskCapture.Catch(revoked(epoch,revision));return true;}
  /// <summary>
  /// Requires an available desktop, no pause and a stored entry for the id.
  /// </summary>
  public bool CanConnect(string id,string display,bool desktopAvailable,bool paused){TrustedPc p=Find(id);return desktopAvailable&&!paused&&p!=null; }
 }
 public sealed class QuickConsentWindow:Form {
  /// <summary>
  /// decided marks a close as an explicit choice, so FormClosed does not also call decline.
  /// </summary>
  private readonly ComboBox displays;private readonly Screen[] screens;public readonly Button AllowConnection;public readonly Button DeclineConnection;public readonly CheckBox Remember;private bool decided;
  public QuickConsentWindow(ScreenInfo offer,Action<Screen,bool> accept,Action decline){displays=new ThemeComboBox();screens=Screen.AllScreens;AllowConnection=new ThemeButton();DeclineConnection=new ThemeButton();Remember=new CheckBox();AppTheme.Apply(this);
   Text="AldeVel - Allow connection?";ClientSize=new Size(600,360);Font=new Font("Segoe UI",10.0f);BackColor=AppTheme.Surface;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;TopMost=true;StartPosition=FormStartPosition.CenterScreen;
   // Six fixed-height rows, in order: title, description, display picker, notice, remember box,
   // buttons.
   TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=1,RowCount=6};int[] heights={48,48,42,66,66,46}; foreach(int height in heights)root.RowStyles.Add(new RowStyle(SizeType.Absolute,height));Controls.Add(root);
   root.Controls.Add(new Label{Text=offer.peer+" wants to connect",Dock=DockStyle.Fill,Font=new Font(Font,FontStyle.Bold)},0,0);
   root.Controls.Add(new Label{Text="They can view, control and switch between screens.\r\nDevice number: "+DeviceNumbers.For(offer.peerId),Dock=DockStyle.Fill},0,1);
   // Item i describes screens[i]. The primary screen is preselected, otherwise the first.
   displays.DropDownStyle=ComboBoxStyle.DropDownList;displays.Dock=DockStyle.Fill;for(int i=0;i<screens.Length;i++){displays.Items.Add("Display "+(i+1)+(screens[i].Primary?" (primary)":"")+" - "+screens[i].Bounds.Width+" x "+screens[i].Bounds.Height);if(screens[i].Primary)displays.SelectedIndex=i;}if(displays.SelectedIndex<0&&screens.Length>0)displays.SelectedIndex=0;
   root.Controls.Add(displays,0,2);
   root.Controls.Add(new Label{Text="Allows screen control and file copying. You can stop sharing at any time or press Ctrl+Shift+F12 to stop control.",Dock=DockStyle.Fill,ForeColor=AppTheme.Muted},0,3);
   // During quick support the trust option is hidden and disabled.
   Remember.Visible=!QuickSupport.Active;Remember.Enabled=!QuickSupport.Active;Remember.Text="Trust this PC next time\r\nOnly while AldeVel is open and this desktop is unlocked.";Remember.Dock=DockStyle.Fill;Remember.Checked=false;root.Controls.Add(Remember,0,4);
   FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};AllowConnection.Text="Allow connection";AllowConnection.Size=new Size(180,36);DeclineConnection.Text="Decline";DeclineConnection.Size=new Size(110,36);buttons.Controls.Add(AllowConnection);buttons.Controls.Add(DeclineConnection);root.Controls.Add(buttons,0,5);
   // Both Enter and Escape decline. Allow sets decided before Close so FormClosed skips decline,
   // and QuickSupport.Active is checked again at click time. Any other close, including the
   // title-bar button, calls decline once.
   AcceptButton=DeclineConnection;CancelButton=DeclineConnection;AllowConnection.Click+=delegate{if(displays.SelectedIndex<0)return;decided=true;Screen selected=displays.SelectedIndex==screens.Length?null:screens[displays.SelectedIndex];bool rememberChoice=!QuickSupport.Active&&Remember.Checked;Close();accept(selected,rememberChoice);};DeclineConnection.Click+=delegate{Close();};FormClosed+=delegate{if(!decided)decline();};
  }
  /// <summary>
  /// Closes without calling accept or decline.
  /// </summary>
  public void Dismiss(){decided=true;Close();}
 }
 public sealed class TrustedPcWindow:Form {
  private readonly ListView list;private readonly Button remove;
  /// <summary>
  /// refresh starts as null so the later delegate can be assigned and called from the Click
  /// handler.
  /// </summary>
  public TrustedPcWindow(TrustedPcStore store,Func<string,Task> forget){list=new ListView();remove=new ThemeButton();AppTheme.Apply(this);Action refresh=null;
   Text="AldeVel - Trusted PCs";ClientSize=new Size(620,360);Font=new Font("Segoe UI",10.0f);StartPosition=FormStartPosition.CenterParent;
   TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),ColumnCount=1,RowCount=3};root.RowStyles.Add(new RowStyle(SizeType.Absolute,66));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,44));Controls.Add(root);
   root.Controls.Add(new Label{Text="These PCs can copy files and control their saved display while this app is open and unlocked. Removing a PC also ends any current connection from it.",Dock=DockStyle.Fill},0,0);
   list.View=View.Details;list.FullRowSelect=true;list.MultiSelect=false;list.HideSelection=false;list.Dock=DockStyle.Fill;list.Columns.Add("PC",220);list.Columns.Add("Device number",200);list.Columns.Add("Saved display",130);root.Controls.Add(list,0,1);
   // Rebuilds rows from store.All, keeping each peerId in Tag, and disables Remove until a row is
   // selected.
   refresh=delegate{list.Items.Clear();foreach(TrustedPc p in store.All){ListViewItem item=new ListViewItem(new string[]{p.name,DeviceNumbers.For(p.peerId),p.display});item.Tag=p.peerId;list.Items.Add(item);}remove.Enabled=false;};
   // The button is disabled during the await so one selection cannot be forgotten twice. On
   // failure the message is shown and the button is enabled again.
   remove.Text="Remove selected PC";remove.Dock=DockStyle.Fill;root.Controls.Add(remove,0,2);list.SelectedIndexChanged+=delegate{remove.Enabled=list.SelectedItems.Count>0;};remove.Click+=async delegate{if(list.SelectedItems.Count==0)return;string id=(string)list.SelectedItems[0].Tag;remove.Enabled=false;try{await forget(id);refresh();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Could not update trusted PCs");remove.Enabled=true;}};refresh();
  }
 }
}
