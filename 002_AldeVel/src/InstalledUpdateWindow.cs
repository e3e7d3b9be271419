/*
 * Shows an update dialog that looks for a newer verified release, downloads its installer, and
 * passes the install to a helper copy of the app that runs Windows Installer elevated. The window
 * runs Check when first shown, and the action button runs Install; both go through Work, which
 * keeps one operation at a time and turns exceptions into status text. Launch copies the app into
 * a restart subfolder of the stage folder, starts it with --finish-installed-update, and polls for
 * the marker files that Run writes there. Run checks the folder and installer again, runs msiexec,
 * confirms the installed version and reopens the app.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Net.Http;
using System.Reflection;

namespace AldeVel
{
    public sealed class InstalledUpdateWindow : Form
    {
        private readonly Label status = new Label();
        private readonly TextBox notes = new TextBox();
        private readonly Button action = new ThemeButton();
        private readonly Button close = new ThemeButton();
        private readonly ProgressBar progress = new ThemeProgressBar();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly InstalledUpdateClient client;
        private readonly Action<ProcessStartInfo> launch;
        /// <summary>
        /// The release found by the last Check that is newer than the installed version. It is null
        /// until one is found, and Install only checks again while it is null.
        /// </summary>
        private VerifiedUpdate available;
        /// <summary>
        /// Path of the verified download. It is kept so that trying again after a declined approval
        /// launches the same file without downloading again. Check clears it.
        /// </summary>
        private string payload;
        /// <summary>
        /// working blocks a second operation from starting while one runs. launching makes
        /// FormClosing refuse to close while Install is in the client's Install call. Launch pumps
        /// messages with Application.DoEvents, so a close request can arrive during that wait.
        /// </summary>
        private bool working, launching;

        internal bool IsWorking
        {
            get { return this.working; }
        }

        internal string StatusText
        {
            get { return this.status.Text; }
        }

        internal string ActionText
        {
            get { return this.action.Text; }
        }

        internal void ClickAction()
        {
            this.action.PerformClick();
        }

        public InstalledUpdateWindow() : this(new InstalledUpdateClient(), InstalledUpdateRestart.Launch) { }

        internal InstalledUpdateWindow(InstalledUpdateClient updateClient, Action<ProcessStartInfo> startInstaller)
        {
            this.client = updateClient;
            this.launch = startInstaller;
            DialogDesign.Update(this, this.status, this.notes, this.progress, this.action, this.close, true);
            this.status.Text = "Checking for updates…";
            this.close.Text = "Close";
            this.close.Click += delegate { this.Close(); };
            this.action.Text = "Check again";
            this.action.Click += async delegate { await this.Proceed(); };
            this.Shown += async delegate { await this.Work(this.Check); };
            // Closing while idle or downloading cancels the shared token, so pending awaits stop.
            // Work sees the cancellation and leaves the status text alone.
            this.FormClosing += delegate(object s, FormClosingEventArgs e) { if (this.launching) e.Cancel = true; else this.cancel.Cancel(); };
            this.FormClosed += delegate { this.client.Dispose(); this.cancel.Dispose(); };
        }

        private async Task Check()
        {
            this.status.Text = "Checking for updates…";
            this.available = null;
            this.payload = null;
            this.progress.Value = 0;
            VerifiedUpdate release = await this.client.Check(this.cancel.Token);
            if (this.IsDisposed) return;
            this.Text = this.client.PreviewEnabled ? "AldeVel updates — Preview enabled" : "AldeVel updates — Public releases";
            DialogDesign.UpdateReleaseInfo(this, release, this.client.PreviewEnabled);
            // When the release is not newer, the button stays on "Check again" and available stays
            // null. Pressing it then runs Check again through Install.
            if (release.IsNewerThan(UpdateTrust.Installed))
            {
                this.available = release;
                this.status.Text = (release.Release.channel == "preview" ? "Preview " : "Version ") + release.Release.version + " is available.";
                this.notes.Text = release.Release.notes;
                this.action.Text = "Download and install";
            }
            else
            {
                this.status.Text = "You're up to date (" + UpdateTrust.Installed + ").";
                this.notes.Text = "There is no newer release available.";
                this.action.Text = "Check again";
            }
        }

        private async Task Proceed()
        {
            await this.Work(this.Install);
        }
        private async Task Work(Func<Task> task)
        {
            // The action button is disabled at the same time, but this guard also covers the Shown
            // handler and ClickAction.
            if (this.working) return;
            this.working = true;
            this.action.Enabled = false;
            try
            {
                await task();
            }
            catch (OperationCanceledException) { if (!this.IsDisposed && !this.cancel.IsCancellationRequested) this.status.Text = "The update took too long. Please try again."; }
            catch (Exception error) { if (!this.IsDisposed) this.status.Text = "Could not update: " + error.Message; }
            finally { this.working = false; if (!this.IsDisposed) this.action.Enabled = true; }
        }

        private async Task Install()
        {
            if (this.available == null) { await this.Check(); return; }
            if (this.payload == null)
            {
                // Each download gets a new stage folder. Launch later requires that folder to be
                // the installer's working directory.
                string folder = UpdateInstaller.NewStage();
                this.status.Text = "Downloading installer…";
                this.payload = await this.client.Download(this.available, folder, new Progress<int>(this.ReportProgress), this.cancel.Token);
            }
            if (this.IsDisposed) return;
            // This makes sure a close during the download stops here and never reaches the
            // elevation prompt.
            this.cancel.Token.ThrowIfCancellationRequested();
            this.progress.Value = 100;
            this.status.Text = "Installer verified. Waiting for Windows approval…";
            this.launching = true;
            try { this.client.Install(this.payload, this.available, this.launch); }
            catch (Win32Exception error) { if (error.NativeErrorCode != 1223) throw; this.status.Text = "Installation cancelled. Your current app is unchanged."; this.action.Text = "Install update"; return; }
            finally { this.launching = false; }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void ReportProgress(int value)
        {
            // The Progress<int> was created on the UI thread, so this runs there. A report can
            // still arrive after the window has closed, hence the check.
            if (!this.IsDisposed)
            {
                this.progress.Value = value;
                this.status.Text = "Downloading installer… " + value + "%";
            }
        }

    }

    internal static class InstalledUpdateRestart
    {
        internal static void Launch(ProcessStartInfo installer)
        {
            // The working directory is resolved and checked first, so the helper is only copied
            // into an accepted stage folder.
            string folder = Path.GetFullPath(installer.WorkingDirectory);
            ValidateFolder(folder);
            string restartFolder = Path.Combine(folder, "restart");
            Directory.CreateDirectory(restartFolder);
            UpdateInstaller.RequireNormalPath(restartFolder, true);
            string helper = Path.Combine(restartFolder, "AldeVel.exe");
            // The helper runs from this copy, not from the install folder. Run refuses any other
            // location, which leaves the installed files free for msiexec to replace.
            File.Copy(Path.Combine(InstalledHost.Folder, "AldeVel.exe"), helper, true);
            File.Copy(Path.Combine(InstalledHost.Folder, "AldeVel.Core.dll"), Path.Combine(restartFolder, "AldeVel.Core.dll"), true);
            string[] outcomes = { "restart-ready", "restart-cancelled", "restart-error" };
            // Stale markers from an earlier attempt are deleted so they cannot end the poll below
            // at once.
            for (int i = 0; i < outcomes.Length; i++)
            {
                string path = Path.Combine(folder, outcomes[i]);
                if (File.Exists(path)) File.Delete(path);
            }
            using (Process process = Process.Start(new ProcessStartInfo(helper, "--finish-installed-update \"" + folder + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = restartFolder }))
            {
                if (process == null) throw new IOException("The update restart helper could not start.");
                DateTime stop = DateTime.UtcNow.AddMinutes(3);
                // The poll waits up to three minutes while the user answers the elevation prompt,
                // checking every 50 ms and pumping messages so the dialog still repaints.
                // restart-ready means msiexec started, and the call returns. The other markers, or
                // the helper exiting first, become exceptions.
                while (DateTime.UtcNow < stop)
                {
                    if (File.Exists(Path.Combine(folder, "restart-ready"))) return;
                    if (File.Exists(Path.Combine(folder, "restart-cancelled"))) throw new Win32Exception(1223);
                    if (File.Exists(Path.Combine(folder, "restart-error"))) throw new IOException(File.ReadAllText(Path.Combine(folder, "restart-error")));
                    if (process.HasExited) throw new IOException("The update helper stopped before installation began.");
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                throw new IOException("Windows approval is still pending. Complete or cancel that prompt before trying again.");
            }
        }

        private static void ValidateFolder(string folder)
        {
            string root = Path.GetFullPath(UpdateInstaller.Root) + Path.DirectorySeparatorChar;
            // The folder must sit directly inside Root and have a 32-character lowercase hex name.
            // Adding the separator to root stops a sibling such as "RootX\..." from matching by
            // prefix. Root\<32 hex> passes, but Root\a\<32 hex> fails the parent check.
            bool valid = folder.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                Path.GetDirectoryName(folder) == root.TrimEnd(Path.DirectorySeparatorChar) &&
                Regex.IsMatch(Path.GetFileName(folder), "^[a-f0-9]{32}$");
            if (!valid) throw new IOException("Unexpected update folder.");
            UpdateInstaller.RequireNormalPath(folder, true);
        }

        internal static int Run(string folder)
        {
            try
            {
                folder = Path.GetFullPath(folder);
                ValidateFolder(folder);
                // The helper only continues when it runs as the restart copy inside this same
                // stage folder.
                if (!string.Equals(Assembly.GetEntryAssembly().Location, Path.Combine(folder, "restart", "AldeVel.exe"), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Open updates from AldeVel.");
                string releasePath = Path.Combine(folder, "release.json");
                // release.json is limited to 16 KB before it is read. The signature is then
                // checked again with the built-in public key, instead of relying on what the
                // window checked earlier.
                if (new FileInfo(releasePath).Length > 16 * 1024) throw new IOException("Invalid update information.");
                VerifiedUpdate update = InstalledUpdateClient.Read(File.ReadAllText(releasePath), UpdateTrust.PublicKey);
                string file = Path.Combine(folder, update.Release.file);
                UpdateTrust.VerifyFile(file, update.Release);
                int exit;
                // The installer stays open with FileShare.Read until msiexec exits, so no other
                // handle can open it for writing between this hash check and the install.
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (UpdateTrust.Hash(stream) != update.Release.sha256) throw new IOException("The installer changed.");
                    ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"), "/i \"" + file + "\" /passive /norestart /L*v \"" + Path.Combine(folder, "install.log") + "\"");
                    start.UseShellExecute = true;
                    // With the runas verb, declining the elevation prompt makes Process.Start
                    // throw a Win32Exception with code 1223. The catch below turns that into the
                    // restart-cancelled marker.
                    start.Verb = "runas";
                    start.WorkingDirectory = folder;
                    using (Process process = Process.Start(start))
                    {
                        if (process == null) throw new IOException("Windows Installer could not start.");
                        // This marker is written only after msiexec has started, which is when the
                        // waiting window's Launch returns and the dialog closes.
                        File.WriteAllText(Path.Combine(folder, "restart-ready"), "started");
                        process.WaitForExit();
                        exit = process.ExitCode;
                    }
                }
                // 3010 is Windows Installer's success code when a restart is needed, so it counts
                // as finished. Any other non-zero code is written to restart-result and returned
                // as the exit code.
                if (exit != 0 && exit != 3010) { File.WriteAllText(Path.Combine(folder, "restart-result"), "Installation did not finish (" + exit + ")."); return exit; }
                string exe = Path.Combine(InstalledHost.Folder, "AldeVel.exe");
                InstalledHost.NormalPath(exe);
                Version installed = AssemblyName.GetAssemblyName(exe).Version;
                if (installed.ToString(3) != update.Release.version) throw new IOException("The installed version did not match the update.");
                using (Process process = Process.Start(new ProcessStartInfo(exe, "--updated") { UseShellExecute = false, WorkingDirectory = InstalledHost.Folder }))
                {
                    if (process == null) throw new IOException("AldeVel could not reopen.");
                }
                File.WriteAllText(Path.Combine(folder, "restart-result"), "Reopened " + update.Release.version);
                return 0;
            }
            catch (Win32Exception error)
            {
                if (error.NativeErrorCode == 1223)
                {
                    File.WriteAllText(Path.Combine(folder, "restart-cancelled"), "cancelled");
                    return 1223;
                }
                return Failure(folder, error);
            }
            catch (Exception error) { return Failure(folder, error); }
        }
        private static int Failure(string folder, Exception error)
        {
            // The folder is checked again before the message is written, so only an accepted stage
            // folder gets a marker. A failure here is swallowed and the helper still returns 1.
            try { ValidateFolder(folder); File.WriteAllText(Path.Combine(folder, "restart-error"), error.Message); }
            catch { }
            return 1;
        }
    }
}
