using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AldeVel
{
    public static class FileTransferTests
    {
        public static int Run(string output)
        {
            int count = 0; var lines = new List<string>();
            Action<bool, string> check = delegate(bool ok, string name) { if (!ok) throw new Exception(name); count++; lines.Add("PASS: " + name); };
            string folder = Path.Combine(Path.GetFullPath(output), "file-transfers-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            TransfersWindow.TestQueue(check, output);
            RemoteForm.TestFileLayout(check, output);
            RemoteForm.TestFileReceipt(check);

            string saved = Path.Combine(folder, "report.txt"), other = Path.Combine(folder, "kept.txt");
            File.WriteAllText(saved + ".aldevel-part", "half"); File.WriteAllText(other, "kept");
            Filer.RejectPartial(saved, 100); Filer.RejectPartial(other, 100);
            check(!File.Exists(saved + ".aldevel-part") && File.Exists(other), "Declining removes only the unfinished part of the received file");
            File.WriteAllLines(Path.Combine(output, "FILE-TRANSFER-CHECKS.txt"), lines.ToArray());
            return count;
        }
    }

    // Answers the file commands of the main window as the helper would, and records them.
    internal sealed class FileTestCommands : IClipboardCommands
    {
        public readonly List<Dictionary<string, object>> Sent = new List<Dictionary<string, object>>();
        public FileTransfers Files = new FileTransfers { items = new FileTransfer[0] };
        public Task<T> Call<T>(object command)
        {
            var json = new JavaScriptSerializer();
            lock (Sent) Sent.Add(json.Deserialize<Dictionary<string, object>>(json.Serialize(command)));
            return Task.FromResult(json.Deserialize<T>(json.Serialize(Files)));
        }
        public string Last(string name)
        {
            lock (Sent) for (int i = Sent.Count - 1; i >= 0; i--) if ((string)Sent[i]["command"] == name) return Convert.ToString(Sent[i].ContainsKey("id") ? Sent[i]["id"] : "");
            return null;
        }
    }

    public sealed partial class RemoteForm
    {
        internal static void TestFileReceipt(Action<bool, string> check)
        {
            string blocked = "public:" + new string('b', 64), asked = "public:" + new string('c', 64);
            string policy = FileAccessPolicy.PathName, backup = File.Exists(policy) ? File.ReadAllText(policy) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(policy));
            File.WriteAllText(policy, "{\"" + blocked + "\":2}");
            try
            {
                using (var form = new RemoteForm(false))
                {
                    var commands = new FileTestCommands();
                    form.engine = new Engine(commands); form.screenRuntime = true;
                    form.RenderFiles(new FileTransfers { incoming = new FileTransfer { id = "blocked-offer", peerId = blocked, peer = "Blocked PC", name = "a.txt", direction = "Receiving", state = "Waiting" } });
                    FileTestWait(() => commands.Last("file-cancel") != null);
                    check(commands.Last("file-cancel") == "blocked-offer" && form.fileConsent == null, "A device set to block is refused without a prompt");

                    form.RenderFiles(new FileTransfers { incoming = new FileTransfer { id = "asked-offer", peerId = asked, peer = "Family PC", name = "b.txt", direction = "Receiving", state = "Waiting", size = 4 } });
                    check(form.fileConsent != null && form.fileConsent.Visible, "A device set to ask shows where-to-save consent");
                    form.fileConsent.Decline.PerformClick();
                    FileTestWait(() => commands.Last("file-cancel") == "asked-offer");
                    check(commands.Last("file-cancel") == "asked-offer", "Declining the offer cancels it at the sender");

                    var job = new FileTransfer { id = "sent", name = "b.txt", peer = "Family PC", direction = "Sending", state = "Failed", error = "Family PC declined the file." };
                    commands.Files = new FileTransfers { items = new[] { job }, outgoing = job };
                    var confirm = form.ConfirmSendFile(job);
                    FileTestWait(() => confirm.IsCompleted);
                    check(form.result.Text.Contains("declined"), "The sender is told that the receiver declined");
                }
            }
            finally { if (backup == null) File.Delete(policy); else File.WriteAllText(policy, backup); }
        }
        static void FileTestWait(Func<bool> done)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(5); !done() && DateTime.UtcNow < end; ) { Application.DoEvents(); Thread.Sleep(5); }
        }
    }
}
