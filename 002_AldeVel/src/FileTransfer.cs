/*
 * Holds file-transfer records, formats them for display, and shows the prompt that lets the user
 * accept or decline an incoming file. FileDisplay turns a FileTransfer into size strings and a
 * multi-line status text, using DeviceNumbers for the peer's number. FileConsentWindow hands the
 * chosen save path to the caller's accept callback and calls decline when it closes without a
 * decision; Dismiss closes it without declining.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel {
  /// <summary>
  /// Plain data record for one transfer; FileDisplay compares state as text, and done against size
  /// gives the progress percentage.
  /// </summary>
  public sealed class FileTransfer {
    public string id { get; set; }
    public string direction { get; set; }
    public string peerId { get; set; }
    public string peer { get; set; }
    public string name { get; set; }
    public long size { get; set; }
    public long done { get; set; }
    public string state { get; set; }
    public string error { get; set; }
    public string path { get; set; }
    public long speed { get; set; }
    public long created { get; set; }
    public long finished { get; set; }
    public bool resumable { get; set; }
    public bool retryable { get; set; }
    public string clipboardId { get; set; }
    public string clipboardKind { get; set; }
    public string destination { get; set; }
    public string sourceFolder { get; set; }
    public long revision { get; set; }
  }
  public sealed class FileTransfers {
    public FileTransfer[] items { get; set; }
    public FileTransfer incoming { get; set; }
    public FileTransfer outgoing { get; set; }
    public string DownloadFolder { get; set; }
  }
  public static class FileDisplay {
    /// <summary>
    /// Treats nine named states as still in progress; null and any other state, such as Completed,
    /// count as not busy.
    /// </summary>
    public static bool Busy(FileTransfer f) { return f!=null && (f.state=="Paused" || f.state=="Interrupted" || f.state=="Reconnecting" || f.state=="Queued" || f.state=="Connecting" || f.state=="Waiting" || f.state=="Sending" || f.state=="Receiving" || f.state=="Verifying"); }
    /// <summary>
    /// Uses 1024-based steps with up to two decimals: 1536 gives 1.5 KB, while 1023 stays 1023
    /// bytes.
    /// </summary>
    public static string Bytes(long n) { return n>=1073741824L ? (n/1073741824.0).ToString("0.##")+" GB" : n>=1048576L ? (n/1048576.0).ToString("0.##")+" MB" : n>=1024L ? (n/1024.0).ToString("0.##")+" KB" : n+" bytes"; }
    public static string Describe(FileTransfer f) {
      if(f==null) return "No file transfer yet.";
      string progress=f.state=="Waiting" ? "Waiting for the receiving PC to choose where to save..." : f.state=="Completed" ? "Completed and verified" : f.state;
      // The percentage is 0 for an empty file and capped at 100: done 512 of size 2048 gives 25%.
      if(f.state=="Sending" || f.state=="Receiving") progress=progress+" - "+Bytes(f.done)+" of "+Bytes(f.size)+" ("+(f.size==0 ? 0 : Math.Min(100,100.0*f.done/f.size)).ToString("0")+"%)";
      // The Saved to line appears only for a completed incoming transfer.
      return f.name+"  |  "+Bytes(f.size)+"\r\n"+f.peer+"  |  "+DeviceNumbers.For(f.peerId)+"\r\n"+progress+(string.IsNullOrEmpty(f.error)?"":"\r\n"+f.error)+(f.state=="Completed" && f.direction=="Receiving" ? "\r\nSaved to: "+f.path : "");
    }
  }
  public sealed class FileConsentWindow : Form {
    public readonly Button SaveFile,Decline;
    /// <summary>
    /// decided is set once accept succeeds or Dismiss runs, so closing must not decline; busy is
    /// set while accept is being awaited.
    /// </summary>
    private readonly Label error; private bool decided,busy;
    public FileConsentWindow(FileTransfer offer,Func<string,Task<bool>> accept,Action decline) {
      AppTheme.Apply(this); Text="AldeVel - Receive a file?"; ClientSize=new Size(610,340); Font=new Font("Segoe UI",10); BackColor=AppTheme.Surface; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; TopMost=true; StartPosition=FormStartPosition.CenterScreen;
      TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),RowCount=5,ColumnCount=1}; foreach(int h in new[]{52,75,62,52,44}) root.RowStyles.Add(new RowStyle(SizeType.Absolute,h)); Controls.Add(root);
      root.Controls.Add(new Label{Text=offer.peer+" wants to send a file\r\nDevice number: "+DeviceNumbers.For(offer.peerId),Dock=DockStyle.Fill},0,0);
      root.Controls.Add(new Label{Text=offer.name+"\r\n"+FileDisplay.Bytes(offer.size),Dock=DockStyle.Fill,Font=new Font(Font,FontStyle.Bold),AutoEllipsis=true},0,1);
      root.Controls.Add(new Label{Text="Choose where to save it. Existing files will be kept.\r\nThe file will not open or run automatically.",Dock=DockStyle.Fill,ForeColor=AppTheme.Muted},0,2);
      error=new Label{Dock=DockStyle.Fill,ForeColor=AppTheme.Error,AutoEllipsis=true}; root.Controls.Add(error,0,3);
      FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft}; SaveFile=new ThemeButton{Text="Choose save location",Size=new Size(195,36)}; Decline=new ThemeButton{Text="Decline",Size=new Size(110,36)}; buttons.Controls.Add(SaveFile); buttons.Controls.Add(Decline); root.Controls.Add(buttons,0,4);
      // Enter and Escape both map to Decline, so the default keyboard answer refuses the file.
      AcceptButton=Decline; CancelButton=Decline;
      SaveFile.Click += async delegate {
        if(busy) return;
        using(SaveFileDialog dialog=new SaveFileDialog { Title="Save received file",FileName=offer.name,Filter="All files (*.*)|*.*",CheckPathExists=true,OverwritePrompt=false }) {
          if(dialog.ShowDialog(this)!=DialogResult.OK) return;
          busy=true; SaveFile.Enabled=Decline.Enabled=false;
          // A false result leaves the window open for another choice, and an exception puts its
          // message in the error label; either way the buttons come back on. The IsDisposed check
          // skips them if Close has already disposed the form.
          try { if(await accept(dialog.FileName)) { decided=true; Close(); } } catch(Exception ex) { error.Text=ex.Message; } finally { busy=false; if(!IsDisposed) { SaveFile.Enabled=Decline.Enabled=true; } }
        }
      };
      // Closing is blocked while accept is pending; any close without a decision, including the
      // title-bar button, calls decline.
      Decline.Click += delegate { Close(); }; FormClosing += delegate(object s,FormClosingEventArgs e){ if(busy && !decided) e.Cancel=true; }; FormClosed += delegate { if(!decided) decline(); };
    }
    /// <summary>
    /// Closes without triggering the decline callback.
    /// </summary>
    public void Dismiss(){ decided=true; Close(); }
  }
}
