/*
 * Runs self-checks for trusted-PC storage, the quick-connect consent prompt and PC-number
 * resolution, returning how many passed. Each check either throws with its name on the first
 * failure, which stops the run, or adds a PASS line. The list is written to
 * QUICK-CONNECT-CHECKS.txt only after every check has passed. Screenshots and the trust fixture
 * file go under the given output folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AldeVel {
  public static class QuickConnectTests {
    public static int Run(string output) {
      // check is also handed to the RemoteForm tests, so their results share the same counter and
      // list.
      int checks=0; var names=new List<string>(); Action<bool,string> check=delegate(bool ok,string name){ if(!ok) throw new Exception(name); checks++; names.Add("PASS: "+name); };
      // Trust defaults off and survives restart.
      string file=Path.Combine(output,"trust-fixture-"+Guid.NewGuid().ToString("N"),"trusted-pcs.json"); var store=new TrustedPcStore(file);
      // A fresh GUID-named folder keeps each run's trust file separate; reopening the store proves
      // Remember reached disk.
      check(store.Find("a")==null,"Trust is off by default"); store.Remember("stable-a","same-name","DISPLAY-ONE"); var reopened=new TrustedPcStore(file);
      check(reopened.CanConnect("stable-a","DISPLAY-ONE",true,false),"Explicit trust survives reopening"); check(!reopened.CanConnect("stable-b","DISPLAY-ONE",true,false),"Same-name or changed-identity PC is not trusted");
      check(reopened.CanConnect("stable-a","DISPLAY-TWO",true,false),"Trusted control includes every display, including older saved grants");
      // CanConnect is expected to refuse when its third argument is false or its fourth is true,
      // even for a trusted PC and display.
      check(!reopened.CanConnect("stable-a","DISPLAY-ONE",false,false) && !reopened.CanConnect("stable-a","DISPLAY-ONE",true,true),"Locked desktop and paused requests cannot auto-connect");
      reopened.Remove("stable-a"); check(new TrustedPcStore(file).Find("stable-a")==null,"Removing trust persists");
      // An unreadable file must load as an empty list rather than fail.
      File.WriteAllText(file,"malformed"); check(new TrustedPcStore(file).All.Length==0,"Malformed trust file grants no access");

      // One prompt, unchecked by default, can either allow once or trust every display.
      bool allowed=false, remembered=false, declined=false;
      var offer=new ScreenInfo{quick=true,peerId="fixture-a",peer="Family PC (test)",ip="100.64.0.11"};
      // The callbacks only record what the window reported, so the checks can inspect allowed,
      // remembered and declined afterwards.
      QuickConsentWindow combined=new QuickConsentWindow(offer, delegate(Screen display,bool trust){ allowed=true; remembered=trust; }, delegate{ declined=true; });
      try {
        // Save shows the window before capturing it, so the later click acts on a displayed form.
        Save(combined,Path.Combine(output,"ui-quick-consent.png"));
        check(!allowed && !combined.Remember.Checked && combined.AcceptButton==combined.DeclineConnection,"Combined prompt defaults to decline and trust is unchecked");
        check(combined.AllowConnection.Visible && combined.AllowConnection.Parent.ClientRectangle.Contains(combined.AllowConnection.Bounds),"Single approval button is visibly reachable");
        combined.AllowConnection.PerformClick(); check(allowed && !remembered && !declined,"One approval allows this connection without silently saving trust");
      } finally { combined.Dispose(); }
      allowed=false; combined=new QuickConsentWindow(offer, delegate(Screen display,bool trust){ allowed=true; remembered=trust; }, delegate{});
      // Ticking Remember before approval must reach the callback as trust set to true.
      try { combined.Show(); Application.DoEvents(); combined.Remember.Checked=true; combined.AllowConnection.PerformClick(); check(allowed && remembered,"Remembering access requires the explicit trust choice"); } finally { combined.Dispose(); }
      allowed=false; declined=false; combined=new QuickConsentWindow(offer, delegate{ allowed=true; }, delegate{ declined=true; });
      try { combined.Show(); Application.DoEvents(); combined.DeclineConnection.PerformClick(); check(declined && !allowed,"Combined decline grants no access"); } finally { combined.Dispose(); }

      RemoteForm.TestQuickLayout(check, output);
      RemoteForm.TestStableRefresh(check);
      var snapshot=new Snapshot{state="Running",peerId="fixture-local",peers=new[]{new Peer{peerId="fixture-work",name="Work",ip="100.64.0.11",online=true},new Peer{peerId="fixture-family",name="Family",online=false}}};
      string number=DeviceNumbers.For("fixture-work");
      // The same number written with spaces, with hyphens or with no separators must resolve to
      // the full peerId.
      check(DeviceNumbers.Resolve(number,snapshot).peerId=="fixture-work" && DeviceNumbers.Resolve(number.Replace(" ","-"),snapshot).peerId=="fixture-work" && DeviceNumbers.Resolve(number.Replace(" ",""),snapshot).peerId=="fixture-work","PC number accepts spaces, hyphens and plain digits and resolves to the full identity");
      check(DeviceNumbers.Normalize("001 002 003 004")=="001002003004","Leading zeroes in PC numbers are preserved");
      // Changing the address and name in place shows that matching depends only on peerId.
      snapshot.peers[0].ip="100.64.0.88"; snapshot.peers[0].name="Renamed";
      check(DeviceNumbers.Resolve(number,snapshot).ip=="100.64.0.88","Number connection follows the same PC after address and name changes");
      // Covers empty, short, long, prefixed, lettered and full-width-digit input, plus the numbers
      // of the local PC, an unlisted peer and the offline peer; each must raise IOException.
      foreach(string invalid in new[]{"","123","1234567890123","node:fixture-work","12345678901A","１２３４５６７８９０１２",DeviceNumbers.For("fixture-local"),DeviceNumbers.For("unknown"),DeviceNumbers.For("fixture-family")}) { bool rejected=false; try { DeviceNumbers.Resolve(invalid,snapshot); } catch(IOException) { rejected=true; } check(rejected,"Invalid, self, unknown or offline PC number rejected: "+invalid); }
      // Listing the same peer twice forces two matches, which Resolve must reject.
      snapshot.peers=new[]{snapshot.peers[0],snapshot.peers[0]}; bool ambiguousRejected=false; try { DeviceNumbers.Resolve(number,snapshot); } catch(IOException) { ambiguousRejected=true; } check(ambiguousRejected,"Ambiguous PC-number matches never choose an arbitrary identity");
      File.WriteAllText(Path.Combine(output,"QUICK-CONNECT-CHECKS.txt"),string.Join("\r\n",names.ToArray())+"\r\n");
      return checks;
    }
    /// <summary>
    /// Renders the whole window, frame included, into a PNG at path.
    /// </summary>
    private static void Save(Form form,string path){
      // DoEvents lets the newly shown form process pending messages before it is drawn.
      form.Show(); Application.DoEvents();
      using(Bitmap image=new Bitmap(form.Width,form.Height)){ form.DrawToBitmap(image,new Rectangle(0,0,image.Width,image.Height)); image.Save(path,System.Drawing.Imaging.ImageFormat.Png); }
    }
  }
}
