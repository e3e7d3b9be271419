using System;
using System.Drawing;
using System.Security.Principal;
using System.Windows.Forms;

namespace AldeVel {
internal sealed class BrokerConsentWindow : Form {
 internal event Action<bool> Decided; bool answered; readonly CheckBox allScreens = new CheckBox();
 internal bool AllowAllScreens { get { return allScreens.Checked; } }
 internal BrokerConsentWindow(string heading, string message, bool screenChoice = false) {
  Text="AldeVel — "+heading; ClientSize=new Size(460,245); FormBorderStyle=FormBorderStyle.FixedDialog;
  MaximizeBox=MinimizeBox=false; StartPosition=FormStartPosition.CenterScreen; TopMost=true; Font=new Font("Segoe UI",10);
  var label=new Label{Text=message,AutoSize=false,Bounds=new Rectangle(20,20,420,125)};
  var allow=new Button{Text="Allow",Bounds=new Rectangle(220,200,100,30)};
  var deny=new Button{Text="Decline",Bounds=new Rectangle(330,200,110,30)};
  allScreens.Text="Allow switching screens"; allScreens.Bounds=new Rectangle(20,160,300,30); allScreens.Visible=screenChoice;
  Controls.Add(allScreens); Controls.AddRange(new Control[]{label,allow,deny}); AcceptButton=deny; CancelButton=deny; ActiveControl=deny;
  allow.Click+=delegate{Answer(true);}; deny.Click+=delegate{Answer(false);};
  FormClosing+=delegate{if(!answered){answered=true;if(Decided!=null)Decided(false);}};
 }
 void Answer(bool allow){if(answered)return;answered=true;var handler=Decided;Close();if(handler!=null)handler(allow);}
 internal void Dismiss(){answered=true;Close();}
}

public static class ClipboardProcess {
 [STAThread] public static int Run(string[] args){try{
   if(args.Length!=2)return 1; int parent; if(!int.TryParse(args[1],out parent)||parent<=0)return 1;
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   using(var client=new ClipboardBrokerClient(args[0],parent)) using(var form=new RemoteForm(false,null,null)){ form.ConfigureClipboardBroker(client); Application.Run(form); }
   return 0; } catch(Exception ex){SessionLog.Write("clipboard helper stopped",ex.GetType().Name+": "+ex.Message);return 1;} }
}

public static class UnifiedApplication {
 public static int Run(string[] args){return Program.Main(args);}
 internal static void Settings(string peer){
  if(string.IsNullOrEmpty(peer)||!System.Text.RegularExpressions.Regex.IsMatch(peer,"^public:[a-f0-9]{64}$"))
   throw new System.IO.IOException("Connect AldeVel to the network first so its PC number is available.");
  System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
   System.IO.Path.Combine(InstalledHost.Folder,"AldeVel Settings.exe"),"\""+Engine.Root+"\" "+peer){UseShellExecute=true,Verb="runas"});
 }
}}
