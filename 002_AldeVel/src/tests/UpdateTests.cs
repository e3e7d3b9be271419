/*
 * Runs a self-test of the update pipeline against synthetic fixtures, plus an optional check
 * against the live feed. Run signs throwaway manifests with a fresh RSA key and feeds them to
 * UpdateTrust, UpdateClient over a fake HttpMessageHandler, UpdateInstaller, UpdateWindow and
 * UpdateCleanup. The shared check delegate either counts a pass and records a "PASS:" line or
 * throws with the check's name. A single failure therefore ends the run. RunAndReport turns that
 * outcome into an exit code and a result or failure file. CheckLiveFeed uses the default
 * UpdateClient to check and download from the real feed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel {
  public static class UpdateTests {
    /// <summary>
    /// Returns 0 and writes UPDATE-RESULT.txt when every check passes. On any exception it returns
    /// 1 and writes the exception text to UPDATE-FAILED.txt.
    /// </summary>
    public static int RunAndReport(string output) {
      try {
        Directory.CreateDirectory(output);
        // Both report files are deleted up front so a file left by an earlier run cannot be
        // mistaken for this run's outcome.
        foreach (string name in new[] { "UPDATE-FAILED.txt", "UPDATE-RESULT.txt" }) {
          string stale = Path.Combine(output, name);
          if (File.Exists(stale)) File.Delete(stale);
        }
        int count = Run(output);
        File.WriteAllText(Path.Combine(output, "UPDATE-RESULT.txt"), count + " update checks passed. No production app or saved identity was replaced.\r\n");
        return 0;
      } catch (Exception ex) {
        Directory.CreateDirectory(output);
        File.WriteAllText(Path.Combine(output, "UPDATE-FAILED.txt"), ex.ToString());
        return 1;
      }
    }

    public static int Run(string output) {
      int count = 0;
      List<string> lines = new List<string>();
      // Counts passes and collects report lines. A false result throws an Exception carrying the
      // check name, which aborts Run and reaches RunAndReport's catch.
      Action<bool, string> check = (ok, name) => {
        if (!ok) throw new Exception(name);
        count++;
        lines.Add("PASS: " + name);
      };
      // Each run gets its own fixture folder, named with a 32-hex-digit GUID, so runs never share
      // staged files.
      string root = Path.Combine(Path.GetFullPath(output), "update-fixture-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(root);
      byte[] bytes = new byte[4096];
      // Fills the buffer with a repeating, non-constant pattern; for example i = 16 gives 272,
      // which wraps to 16. Flipping any one byte later therefore changes the hash.
      for (int i = 0; i < bytes.Length; i++) bytes[i] = unchecked((byte)(i * 17));
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048)) {
        // Keeps the generated key out of the machine key store, so it disappears when disposed.
        rsa.PersistKeyInCsp = false;
        // Exports only the public half, which is all UpdateTrust.Read needs to verify signatures.
        string key = rsa.ToXmlString(false);
        UpdateRelease release = Release(bytes);
        string signed = Sign(release, rsa);
        VerifiedUpdate verified = UpdateTrust.Read(signed, key);
        // The fixture release is 999.0.0, so these three checks cover newer, equal and older
        // installed versions.
        check(verified.IsNewerThan(new Version(0, 7, 4)), "Verified newer version offered");
        check(!verified.IsNewerThan(new Version(999, 0, 0)), "Same version is not offered");
        check(!verified.IsNewerThan(new Version(999, 0, 1)), "Older release is not offered");
        check(new Version(0, 10, 0) > UpdateTrust.ParseVersion("0.9.9"), "Versions compare numerically");
        // Each malformed string must raise IOException. Refused counts no other exception type.
        foreach (string version in new[] { "v0.7.4", "0.7", "0.7.4.0", "00.7.4", "1.2.-3", "65536.0.0", "1.0.0-beta" })
          Refused(() => UpdateTrust.ParseVersion(version), check, "Invalid version refused: " + version);

        // Decodes the envelope and flips one bit of the manifest while keeping the original
        // signature. Read must reject it on signature grounds.
        UpdateEnvelope envelope = UpdateTrust.Json().Deserialize<UpdateEnvelope>(signed);
        byte[] raw = Convert.FromBase64String(envelope.payload);
        raw[0] ^= 1;
        envelope.payload = Convert.ToBase64String(raw);
        Refused(() => UpdateTrust.Read(UpdateTrust.Json().Serialize(envelope), key), check, "Modified manifest rejected before parsing payload");
        Refused(() => UpdateTrust.Read("{}", key), check, "Unsigned manifest refused");
        Refused(() => UpdateTrust.Read(new string('x', 16385), key), check, "Oversized manifest refused");
        using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048)) {
          other.PersistKeyInCsp = false;
          Refused(() => UpdateTrust.Read(signed, other.ToXmlString(false)), check, "Signature from another publisher refused");
        }

        // Each bad field is re-signed with the genuine key, so the refusal has to come from
        // content validation and not from the signature. Release is rebuilt before each case so
        // only one field differs from a valid manifest.
        release.file = "../AldeVel.exe";
        Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "Signed path traversal refused");
        release = Release(bytes);
        release.file = "https://other.example/update.exe";
        Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "External download URL refused");
        release = Release(bytes);
        release.product = "AnotherApp";
        Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "Wrong product refused");
        release = Release(bytes);
        release.size = 26214401L;
        Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "Oversized release refused");
        release = Release(bytes);
        release.format = 2;
        Refused(() => UpdateTrust.Read(Sign(release, rsa), key), check, "Unsupported manifest protocol refused");

        release = Release(bytes);
        // Counts every request the client makes. Each request is also checked for host, scheme and
        // the absence of credentials.
        int requests = 0;
        Handler handler = new Handler {
          Reply = (request, token) => {
            requests++;
            check(request.RequestUri.Scheme == "https" && request.RequestUri.Host == new Uri("https://remote-updates.example").Host, "HTTP request stays on pinned HTTPS update host");
            check(request.Headers.Authorization == null && !request.Headers.Contains("Cookie"), "Update request contains no account or enrollment credentials");
            // The manifest path receives the signed envelope; any other path receives the release
            // bytes.
            return Task.FromResult(Response(request.RequestUri.AbsolutePath == "/stable.json" ? Encoding.UTF8.GetBytes(signed) : bytes));
          }
        };
        string download = Path.Combine(root, "download");
        Directory.CreateDirectory(download);
        using (UpdateClient client = new UpdateClient(handler, key)) {
          // GetAwaiter().GetResult() blocks and rethrows the task's own exception rather than an
          // AggregateException. This is what lets Refused and the catch clauses below see
          // IOException directly.
          VerifiedUpdate update = client.Check(CancellationToken.None).GetAwaiter().GetResult();
          string staged = client.Download(update, download, null, CancellationToken.None).GetAwaiter().GetResult();
          check(UpdateTrust.HashFile(staged) == release.sha256, "Downloaded executable matches signed hash");
          // Exactly two requests: Check fetches the manifest and Download fetches the executable,
          // with no retries or extra calls.
          check(requests == 2, "One manifest request and one explicit download request");
        }

        // Each entry is one broken download: a redirect off the pinned host, one byte short, one
        // byte extra, one byte altered, or a cancelled request.
        foreach (string kind in new[] { "redirect", "truncated", "excess", "tampered", "cancelled" }) {
          Handler bad = new Handler {
            Reply = (request, token) => {
              if (kind == "redirect") return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://other.example/app.exe") } });
              // A task cancelled this way surfaces from GetResult as an
              // OperationCanceledException, which is caught below.
              if (kind == "cancelled") return Task.FromCanceled<HttpResponseMessage>(new CancellationToken(true));
              byte[] altered = (byte[])bytes.Clone();
              if (kind == "truncated") Array.Resize(ref altered, bytes.Length - 1);
              if (kind == "excess") Array.Resize(ref altered, bytes.Length + 1);
              if (kind == "tampered") altered[1] ^= 1;
              HttpResponseMessage response = Response(altered);
              // Removing the declared length means any size mismatch has to be found from the
              // bytes actually received.
              response.Content.Headers.ContentLength = null;
              return Task.FromResult(response);
            }
          };
          string failedDir = Path.Combine(root, kind);
          Directory.CreateDirectory(failedDir);
          bool failed = false;
          using (UpdateClient failedClient = new UpdateClient(bad, key)) {
            // Uses the already verified manifest, so only the download request is issued.
            try { failedClient.Download(verified, failedDir, null, CancellationToken.None).GetAwaiter().GetResult(); }
            catch (IOException) { failed = true; }
            catch (OperationCanceledException) { failed = true; }
          }
          // Failing is not enough. Neither the final payload.exe nor the temporary download.part
          // may remain in the folder.
          check(failed && !File.Exists(Path.Combine(failedDir, "payload.exe")) && !File.Exists(Path.Combine(failedDir, "download.part")), kind + " download leaves no installable or partial file");
        }

        // The folder name contains spaces so that quoting of the target path gets exercised.
        string targetDir = Path.Combine(root, "app with spaces");
        string target = Path.Combine(targetDir, "AldeVel.exe");
        string settings = Path.Combine(targetDir, "connection-service.json");
        string payload = Path.Combine(download, "payload.exe");
        Directory.CreateDirectory(targetDir);
        byte[] oldContent = Encoding.UTF8.GetBytes("Synthetic previous executable - never run");
        File.WriteAllBytes(target, oldContent);
        File.WriteAllText(settings, "synthetic settings stay unchanged");
        string oldHash = UpdateTrust.HashFile(target);
        bool launched = false;
        // The payload is the file staged by the successful download above. The launch callback
        // records success only if it is handed the exact target path.
        string backup = UpdateInstaller.ReplaceAndLaunch(payload, target, oldHash, release, path => launched = path == target);
        check(launched && UpdateTrust.HashFile(target) == release.sha256, "Atomic update replaces exact target and requests relaunch");
        check(File.ReadAllText(backup) == Encoding.UTF8.GetString(oldContent), "Previous executable retained as backup");
        check(File.ReadAllText(settings) == "synthetic settings stay unchanged", "Connection settings remain byte-for-byte unchanged");
        // Restores the old bytes so the target matches oldHash again before the launch-failure
        // case.
        File.WriteAllBytes(target, oldContent);
        Refused(() => UpdateInstaller.ReplaceAndLaunch(payload, target, oldHash, release, path => { throw new IOException("simulated launch failure"); }), check, "Launch failure is reported");
        check(UpdateTrust.HashFile(target) == oldHash, "Launch failure restores previous executable");
        // The target no longer matches oldHash, so ReplaceAndLaunch must refuse without touching
        // it.
        File.WriteAllText(target, "changed since download");
        Refused(() => UpdateInstaller.ReplaceAndLaunch(payload, target, oldHash, release, path => { }), check, "Changed installation refused before replacement");
        check(File.ReadAllText(target) == "changed since download", "Changed installation is preserved");
        Refused(() => UpdateInstaller.ValidateTarget(Path.Combine(targetDir, "not-the-app.exe")), check, "Unexpected target filename refused");
        Refused(() => UpdateInstaller.RequireNormalPath(@"\\server\share\AldeVel.exe", false), check, "Network installation paths refused");
        Refused(() => UpdateInstaller.RequireNormalPath(target + ":stream", false), check, "Alternate data streams refused");
        // The open handle allows other readers but blocks writes and deletes. The current hash is
        // passed so the lock is the only reason for refusal.
        using (FileStream locked = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
          Refused(() => UpdateInstaller.ReplaceAndLaunch(payload, target, UpdateTrust.HashFile(target), release, path => { }), check, "Locked installation refused without removing original");
        check(File.ReadAllText(target) == "changed since download", "Locked installation still intact");
        // Creates a stage with no plan and runs the updater on it, as a user starting it by hand
        // would. It must exit with 1 and report the refusal message.
        string byHand = UpdateInstaller.NewStage(), refusal = null;
        check(UpdateInstaller.Run(Path.GetFileName(byHand), message => refusal = message) == 1 && refusal.StartsWith("Updates must be started with the app's update button.", StringComparison.Ordinal), "Update stage started by hand refused");
        Directory.Delete(byHand, true);

        // The 999.0.0 envelope must produce a download offer. Re-signing with the installed
        // version then has to produce the up-to-date screen.
        RenderWindow(output, signed, key, true, check);
        release.version = UpdateTrust.Installed.ToString();
        release.file = "MB-Remote-" + release.version + ".exe";
        RenderWindow(output, Sign(release, rsa), key, false, check);
      }

      // Runs after the RSA key is disposed; CleanupChecks makes its own key.
      CleanupChecks(root, check);
      // Reached only if no check threw, so the list holds every executed check.
      File.WriteAllText(Path.Combine(output, "UPDATE-CHECKS.txt"), string.Join("\r\n", lines) + "\r\n");
      return count;
    }

    /// <summary>
    /// Serializes the release to UTF-8 JSON and signs those exact bytes with SHA-256. The envelope
    /// carries both payload and signature as Base64.
    /// </summary>
    private static string Sign(UpdateRelease release, RSACryptoServiceProvider key) {
      byte[] manifest = Encoding.UTF8.GetBytes(UpdateTrust.Json().Serialize(release));
      return UpdateTrust.Json().Serialize(new UpdateEnvelope { payload = Convert.ToBase64String(manifest), signature = Convert.ToBase64String(key.SignData(manifest, CryptoConfig.MapNameToOID("SHA256"))) });
    }

    /// <summary>
    /// Builds a manifest that passes every validation. Size and sha256 are taken from the same data
    /// later served as the download.
    /// </summary>
    private static UpdateRelease Release(byte[] data) {
      return new UpdateRelease { format = 1, product = "AldeVel", channel = "stable", version = "999.0.0", publishedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), file = "MB-Remote-999.0.0.exe", size = data.Length, sha256 = UpdateTrust.Hash(new MemoryStream(data)), notes = "Synthetic update verification." };
    }

    private static HttpResponseMessage Response(byte[] content) {
      return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) };
    }

    /// <summary>
    /// Only IOException counts as a refusal. Any other exception escapes and fails the run with its
    /// own details, and no exception fails the check by name.
    /// </summary>
    private static void Refused(Action call, Action<bool, string> check, string name) {
      bool refused = false;
      try { call(); }
      catch (IOException) { refused = true; }
      check(refused, name);
    }

    /// <summary>
    /// Replaces the network: every request goes straight to the Reply delegate supplied by the
    /// test.
    /// </summary>
    private sealed class Handler : HttpMessageHandler {
      public Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Reply;
      protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        return Reply(request, token);
      }
    }

    /// <summary>
    /// Shows the update window against a single canned envelope, waits for its check to settle,
    /// asserts the visible state and saves a screenshot for inspection.
    /// </summary>
    private static void RenderWindow(string output, string envelope, string key, bool newer, Action<bool, string> check) {
      Handler handler = new Handler { Reply = (request, token) => Task.FromResult(Response(Encoding.UTF8.GetBytes(envelope))) };
      using (UpdateWindow window = new UpdateWindow(new UpdateClient(handler, key))) {
        window.Show();
        // Pumps messages for at most 80 rounds of 10 ms while the window reports work in progress.
        // One more pump afterwards applies the final UI updates.
        for (int i = 0; i < 80 && window.IsWorking; i++) { Application.DoEvents(); Thread.Sleep(10); }
        Application.DoEvents();
        check(newer ? window.ActionText == "Download update" : window.StatusText.Contains("up to date"), newer ? "Available update screen offers download without installing" : "Current version screen reports up to date");
        using (Bitmap bitmap = new Bitmap(window.Width, window.Height)) {
          window.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
          bitmap.Save(Path.Combine(output, newer ? "ui-update-available.png" : "ui-update-current.png"));
        }
        window.Close();
      }
    }

    /// <summary>
    /// Exercises UpdateCleanup on a fake install folder and staging area. It covers rollback
    /// pruning, preservation of user files, link handling and stage removal rules.
    /// </summary>
    private static void CleanupChecks(string root, Action<bool, string> check) {
      string app = Path.Combine(root, "cleanup app");
      string stages = Path.Combine(root, "cleanup stages");
      Directory.CreateDirectory(app);
      Directory.CreateDirectory(stages);
      string target = Path.Combine(app, "AldeVel.exe");
      // Copies the running assembly so the backups below are real executables rather than
      // placeholder text.
      File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, target);
      string keep = Path.Combine(app, "personal.txt");
      File.WriteAllText(keep, "keep personal data");
      Directory.CreateDirectory(Path.Combine(app, "logs"));
      File.WriteAllText(Path.Combine(app, "logs/session.txt"), "keep log");
      string[] backups = new string[3];
      for (int i = 0; i < backups.Length; i++) {
        backups[i] = Path.Combine(app, "AldeVel-update-" + Guid.NewGuid().ToString("N") + ".previous");
        File.Copy(target, backups[i]);
        // Ages the backups by 3, 2 and 1 days, so backups[2] is the newest and the only one
        // expected to survive.
        File.SetLastWriteTimeUtc(backups[i], DateTime.UtcNow.AddDays(i - 3));
      }
      // Uses the same name pattern as a backup but has non-executable content, so cleanup must
      // recognise backups by more than their name.
      string unrelated = Path.Combine(app, "AldeVel-update-" + Guid.NewGuid().ToString("N") + ".previous");
      File.WriteAllText(unrelated, "not an app");
      UpdateCleanup.Run(target, stages);
      check(!File.Exists(backups[0]) && !File.Exists(backups[1]) && File.Exists(backups[2]), "Cleanup retains only the newest recognised rollback executable");
      check(File.Exists(unrelated) && File.ReadAllText(keep) == "keep personal data" && File.Exists(Path.Combine(app, "logs/session.txt")), "Cleanup preserves unrelated files and logs");

      string start = Path.Combine(app, "START-HERE.txt");
      File.WriteAllText(start, "my custom instructions");
      UpdateCleanup.Run(target, stages);
      check(File.ReadAllText(start) == "my custom instructions", "Custom instructions are not overwritten");

      // Cleanup must never follow a planted directory link out of the staging area.
      using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048)) {
        key.PersistKeyInCsp = false;
        UpdateRelease current = Release(new byte[4096]);
        current.version = UpdateTrust.Installed.ToString();
        current.file = "MB-Remote-" + current.version + ".exe";
        string envelope = Sign(current, key);
        // Creates a staging folder holding a plan for the target with the given envelope, a result
        // text and a payload, and returns its path.
        Func<string, string, string> write = (result, plan) => {
          string dir = Path.Combine(stages, Guid.NewGuid().ToString("N"));
          Directory.CreateDirectory(dir);
          File.WriteAllText(Path.Combine(dir, "plan.json"), UpdateTrust.Json().Serialize(new UpdatePlan { target = target, envelope = plan }));
          File.WriteAllText(Path.Combine(dir, "result.txt"), result);
          File.WriteAllText(Path.Combine(dir, "payload.exe"), "download");
          return dir;
        };
        // Points the success message at the surviving backup.
        string outcome = "Updated to " + current.version + ". Previous app: " + backups[2];
        string linked = write(outcome, envelope);
        string outside = Path.Combine(root, "outside-cleanup");
        Directory.CreateDirectory(outside);
        File.WriteAllText(Path.Combine(outside, "precious.txt"), "untouched");
        string link = Path.Combine(linked, "linked-folder");
        // Plants a directory symlink on Unix or a junction on Windows inside the stage, aimed at a
        // folder outside the staging area.
        bool unix = Path.DirectorySeparatorChar == '/'; System.Diagnostics.ProcessStartInfo mk = new System.Diagnostics.ProcessStartInfo(unix ? "ln" : "cmd.exe", unix ? "-s \"" + outside + "\" \"" + link + "\"" : "/c mklink /J \"" + link + "\" \"" + outside + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(mk)) { process.WaitForExit(); check(process.ExitCode == 0, "Created isolated junction fixture"); }
        // Passing the public key lets cleanup verify the signed plans in each stage.
        UpdateCleanup.Run(target, stages, key.ToXmlString(false));
        check(Directory.Exists(linked) && File.ReadAllText(Path.Combine(outside, "precious.txt")) == "untouched", "Cleanup rejects linked folders and preserves their targets");
        // The false flag removes only the link itself, not the folder it points to.
        Directory.Delete(link, false);

        // Five stages: completed, failed, unsigned plan, completed but holding an extra user file,
        // and completed but in use.
        string currentDir = write(outcome, envelope);
        string interrupted = write("Update failed: fixture", envelope);
        string foreign = write(outcome, "{}");
        string unrelatedDir = write(outcome, envelope);
        string locked = write(outcome, envelope);
        File.WriteAllText(Path.Combine(unrelatedDir, "personal.txt"), "keep");
        // Holding payload.exe open stops its deletion, and the whole stage, plan included, must
        // survive rather than be half removed.
        using (FileStream busy = new FileStream(Path.Combine(locked, "payload.exe"), FileMode.Open, FileAccess.Read, FileShare.Read)) {
          UpdateCleanup.Run(target, stages, key.ToXmlString(false));
          check(Directory.Exists(locked) && File.Exists(Path.Combine(locked, "plan.json")), "In-use staging folder remains intact");
        }
        check(!Directory.Exists(currentDir), "Successful authenticated staging downloads are removed");
        check(Directory.Exists(interrupted) && Directory.Exists(foreign) && File.Exists(Path.Combine(unrelatedDir, "personal.txt")), "Failed, unsigned and unfamiliar stages are preserved");
        // With the handle released, a second pass must finish removing the previously locked
        // stage.
        UpdateCleanup.Run(target, stages, key.ToXmlString(false));
        check(!Directory.Exists(locked), "Previously locked completed stage is cleaned on a later pass");
      }
    }

    /// <summary>
    /// Works like RunAndReport but uses the real feed and the embedded key. It downloads into a new
    /// stage and reports the version comparison without installing anything.
    /// </summary>
    public static int CheckLiveFeed(string output) {
      try {
        Directory.CreateDirectory(output);
        using (UpdateClient client = new UpdateClient()) {
          VerifiedUpdate update = client.Check(CancellationToken.None).GetAwaiter().GetResult();
          string stage = UpdateInstaller.NewStage();
          string staged = client.Download(update, stage, null, CancellationToken.None).GetAwaiter().GetResult();
          File.WriteAllText(Path.Combine(output, "UPDATE-LIVE.txt"), "PASS: Live HTTPS manifest verified with embedded publisher key.\r\nPASS: Release " + update.Release.version + " downloaded (" + new FileInfo(staged).Length + " bytes) and SHA256 verified: " + UpdateTrust.HashFile(staged) + "\r\nPASS: Current version comparison: " + (update.IsNewerThan(UpdateTrust.Installed) ? "newer update available" : "up to date") + "\r\nNo installed app or identity was changed.\r\n");
        }
        return 0;
      } catch (Exception ex) {
        Directory.CreateDirectory(output);
        File.WriteAllText(Path.Combine(output, "UPDATE-LIVE-FAILED.txt"), ex.ToString());
        return 1;
      }
    }
  }
}
