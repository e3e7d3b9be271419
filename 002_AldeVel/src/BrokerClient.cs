using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace AldeVel {
internal sealed class ClipboardBrokerClient : IClipboardCommands, IDisposable {
 readonly NamedPipeClientStream pipe; readonly StreamReader reader; readonly StreamWriter writer;
 readonly SemaphoreSlim gate = new SemaphoreSlim(1,1); readonly JavaScriptSerializer json = new JavaScriptSerializer{MaxJsonLength=BrokerWire.Limit};
 internal ClipboardBrokerClient(string name, int parent){ if(WindowsIdentity.GetCurrent().IsSystem || !Regex.IsMatch(name,"^AldeVelClipboard-[a-f0-9]{32}$")) throw new IOException("Clipboard needs a signed-in user.");
  pipe=new NamedPipeClientStream(".",name,PipeDirection.InOut,PipeOptions.Asynchronous);
  try{pipe.Connect(10000); uint server; var owner=Environment.OSVersion.Platform!=PlatformID.Win32NT?new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null):pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
   if(!InstalledHostNative.GetNamedPipeServerProcessId(pipe.SafePipeHandle,out server) || server!=parent || owner==null || !owner.IsWellKnown(WellKnownSidType.LocalSystemSid)) throw new IOException("Invalid clipboard service.");
   reader=new StreamReader(pipe,new UTF8Encoding(false),false,16384,true); writer=new StreamWriter(pipe,new UTF8Encoding(false),16384,true){AutoFlush=true};} catch { pipe.Dispose();throw;} }
 public async Task<T> Call<T>(object request){ await gate.WaitAsync().ConfigureAwait(false);
  try{var line=json.Serialize(request); if(line.Length>BrokerWire.Limit) throw new IOException("Clipboard request too large."); await writer.WriteLineAsync(line).ConfigureAwait(false);
   var read=BrokerWire.Read(reader); if(await Task.WhenAny(read,Task.Delay(30000)).ConfigureAwait(false)!=read){pipe.Dispose(); throw new IOException("Clipboard service timed out.");}
   var reply=json.Deserialize<Reply<T>>(await read.ConfigureAwait(false)); if(reply==null||!reply.ok)throw new IOException(reply==null?"No clipboard reply":reply.error); return reply.data;
  } finally{gate.Release();}
 }
 // The service injects the chord itself: "input/<epoch>" with Ctrl+C or Ctrl+V becomes broker-input.
 internal void Clipboard(string path, InputEvent[] events){ bool copy=Array.Exists(events,e=>e.kind=="key"&&e.key==67);
  Call<object>(new{command="broker-input",epoch=path.Substring("input/".Length),key=copy?"copy":"paste"}).ContinueWith(t=>SessionLog.Write("clipboard input failed",t.Exception.InnerException.Message),TaskContinuationOptions.OnlyOnFaulted); }
 public void Dispose(){writer.Dispose();reader.Dispose();pipe.Dispose();}
}}
