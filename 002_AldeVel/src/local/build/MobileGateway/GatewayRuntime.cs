using System;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Windows.Automation.Provider;

namespace AldeVel {
 public sealed class UpdatePlan {
  public string target { get; set; }
  public string originalHash { get; set; }
  public int parentId { get; set; }
  public long parentStarted { get; set; }
  public string envelope { get; set; }
  public long createdUtc { get; set; }
 }
 public static class UpdateInstaller {
  public static string Root { get { return Path.Combine(Engine.Root, "updates"); } }
  public static string NewStage(){Engine.Protect(Engine.Root);RequireNormalPath(Engine.Root,true);Engine.Protect(Root);RequireNormalPath(Root,true);var stage=Path.Combine(Root,Guid.NewGuid().ToString("N"));Engine.Protect(stage);return stage;}
  internal static void RequireNormalPath(string path,bool exists){if(string.IsNullOrEmpty(path)||!Path.IsPathRooted(path)||path.StartsWith(@"\\",StringComparison.Ordinal)||path.IndexOf(':',Math.Min(2,path.Length))>=0||Path.GetFullPath(path)!=path)throw new IOException("Updates need a normal local folder.");if(exists&&!File.Exists(path)&&!Directory.Exists(path))throw new IOException("An update file or folder is missing.");for(var current=path;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("Updates cannot use linked folders or files. Extract AldeVel into a normal local folder.");}
  internal static void ValidateTarget(string target) {
   RequireNormalPath(target, true);
   if (!string.Equals(Path.GetFileName(target), "AldeVel.exe", StringComparison.OrdinalIgnoreCase) || target.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Run AldeVel.exe from its extracted app folder before updating.");
  }
  public static void CheckWritable(string target) { ValidateTarget(target); var probe = Path.Combine(Path.GetDirectoryName(target), ".aldevel-write-" + Guid.NewGuid().ToString("N") + ".tmp"); try { using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.WriteByte(0); } catch (UnauthorizedAccessException) { throw new IOException("This app folder is read-only. Extract AldeVel into a folder you can write to, then check again."); } finally { if (File.Exists(probe)) File.Delete(probe); } }
  public static async Task Begin(string folder,VerifiedUpdate update,System.Threading.CancellationToken cancel){var current=Assembly.GetExecutingAssembly().Location;CheckWritable(current);RequireNormalPath(folder,true);if(Path.GetDirectoryName(folder)!=Root||!Regex.IsMatch(Path.GetFileName(folder),"^[0-9a-f]{32}$"))throw new IOException("Invalid update staging folder.");update=UpdateTrust.Read(update.Envelope);if(!update.IsNewerThan(UpdateTrust.Installed))throw new IOException("This version is already installed.");UpdateTrust.VerifyFile(Path.Combine(folder,"payload.exe"),update.Release);using(var parent=Process.GetCurrentProcess()){var plan=new UpdatePlan{target=current,originalHash=UpdateTrust.HashFile(current),parentId=parent.Id,parentStarted=parent.StartTime.ToUniversalTime().Ticks,envelope=update.Envelope,createdUtc=DateTime.UtcNow.Ticks};var updater=Path.Combine(folder,"updater.exe");File.Copy(current,updater,false);File.WriteAllText(Path.Combine(folder,"plan.json"),UpdateTrust.Json().Serialize(plan),new UTF8Encoding(false));var info=new ProcessStartInfo(updater,"--apply-update "+Path.GetFileName(folder)){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=folder};using(var process=Process.Start(info)){if(process==null)throw new IOException("The updater could not start.");for(int i=0;i<100;i++){cancel.ThrowIfCancellationRequested();if(File.Exists(Path.Combine(folder,"ready"))){File.WriteAllText(Path.Combine(folder,"commit"),"apply");return;}if(process.HasExited)throw new IOException("The updater could not prepare the installation. Your current app is unchanged.");await Task.Delay(100,cancel);}throw new IOException("The updater took too long to start. Your current app is unchanged.");}}}
  public static int Run(string id){return Run(id,message=>System.Windows.Forms.MessageBox.Show(message,"AldeVel update",MessageBoxButtons.OK,MessageBoxIcon.Error));}
  internal static int Run(string id,Action<string> showFailure){string stage=null;try{if(!Regex.IsMatch(id??"","^[0-9a-f]{32}$"))throw new IOException("Invalid update request.");stage=Path.Combine(Root,id);RequireNormalPath(stage,true);if(!string.Equals(Assembly.GetExecutingAssembly().Location,Path.Combine(stage,"updater.exe"),StringComparison.OrdinalIgnoreCase))throw new IOException("Updates must be started with the app's update button.");var planPath=Path.Combine(stage,"plan.json");RequireNormalPath(planPath,true);if(new FileInfo(planPath).Length>16384)throw new IOException("Invalid update request.");var plan=UpdateTrust.Json().Deserialize<UpdatePlan>(File.ReadAllText(planPath));if(plan==null||plan.createdUtc>DateTime.UtcNow.Ticks||DateTime.UtcNow.Ticks-plan.createdUtc>TimeSpan.FromMinutes(15).Ticks||plan.originalHash==null||!Regex.IsMatch(plan.originalHash,"^[0-9a-f]{64}$"))throw new IOException("This update request has expired. Check for updates again.");ValidateTarget(plan.target);if(UpdateTrust.HashFile(Assembly.GetExecutingAssembly().Location)!=plan.originalHash||UpdateTrust.HashFile(plan.target)!=plan.originalHash)throw new IOException("The app changed while preparing the update. Check again.");var update=UpdateTrust.Read(plan.envelope);if(!update.IsNewerThan(UpdateTrust.Installed))throw new IOException("Older or identical updates cannot be installed.");var payload=Path.Combine(stage,"payload.exe");UpdateTrust.VerifyFile(payload,update.Release);var payloadVersion=AssemblyName.GetAssemblyName(payload).Version;if(new Version(payloadVersion.Major,payloadVersion.Minor,payloadVersion.Build)!=UpdateTrust.ParseVersion(update.Release.version))throw new IOException("The update's version does not match its release information.");using(var parent=Process.GetProcessById(plan.parentId)){if(parent.StartTime.ToUniversalTime().Ticks!=plan.parentStarted||!string.Equals(parent.MainModule.FileName,plan.target,StringComparison.OrdinalIgnoreCase))throw new IOException("The original AldeVel process does not match.");File.WriteAllText(Path.Combine(stage,"ready"),"ready");if(!parent.WaitForExit(60000))throw new IOException("AldeVel is still open. Close it and check for updates again.");}if(!File.Exists(Path.Combine(stage,"commit")))throw new IOException("The update was cancelled before restart.");var previous=ReplaceAndLaunch(payload,plan.target,plan.originalHash,update.Release,path=>{var process=Process.Start(new ProcessStartInfo(path,"--updated"){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(path)});if(process==null)throw new IOException("The updated app could not restart.");process.Dispose();});File.WriteAllText(Path.Combine(stage,"result.txt"),"Updated to "+update.Release.version+". Previous app: "+previous);return 0;}catch(Exception error){if(stage!=null)try{File.WriteAllText(Path.Combine(stage,"result.txt"),"Update failed: "+error.Message);}catch{}showFailure(error.Message+"\r\n\r\nReopen AldeVel from its app folder. Your saved PCs and connection settings have not been changed.");return 1;}}
  internal static string ReplaceAndLaunch(string payload,string target,string originalHash,UpdateRelease release,Action<string> launch){ValidateTarget(target);UpdateTrust.VerifyFile(payload,release);if(UpdateTrust.HashFile(target)!=originalHash)throw new IOException("The installed app changed. The update was cancelled.");var final=Path.Combine(Path.GetDirectoryName(target),"AldeVel-update-"+Guid.NewGuid().ToString("N"));var replacement=final+".tmp";var previous=final+".previous";var ready=false;try{File.Copy(payload,replacement,false);UpdateTrust.VerifyFile(replacement,release);RequireNormalPath(target,true);if(UpdateTrust.HashFile(target)!=originalHash)throw new IOException("The installed app changed. The update was cancelled.");new FileStream(target,FileMode.Open,FileAccess.Read,FileShare.None).Dispose();File.Replace(replacement,target,previous);ready=true;try{launch(target);}catch{File.Replace(previous,target,null);ready=false;throw new IOException("The updated app could not start. Your previous version has been restored; reopen AldeVel.");}return previous;}finally{if(File.Exists(replacement))File.Delete(replacement);if(!ready&&File.Exists(previous))File.Delete(previous);}}
 }
}
