/*
 * Runs a Windows Forms dialog that checks for an update when first shown, then lets the user
 * download it and restart into the installer. Check runs on Shown and stores its result in
 * available. Proceed then uses available and downloaded to choose between checking again,
 * downloading into a new stage folder, or handing off to UpdateInstaller.Begin. Both go through
 * Work, which allows one operation at a time, disables the action button meanwhile and turns
 * exceptions into status text. Closing the form cancels the shared token, except during hand-off,
 * when closing is refused.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel
{
    public sealed class UpdateWindow : Form
    {
        private readonly Label status = new Label();
        private readonly TextBox notes = new TextBox();
        private readonly Button action = new ThemeButton();
        private readonly Button cancelButton = new ThemeButton();
        private readonly ProgressBar progress = new ThemeProgressBar();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly UpdateClient client;
        /// <summary>
        /// Null means nothing newer is known, so the next click re-checks instead of downloading.
        /// </summary>
        private VerifiedUpdate available;
        private string folder;
        private bool working;
        /// <summary>
        /// downloaded switches the next click from downloading to installing from folder.
        /// handingOff is what FormClosing uses to refuse closing.
        /// </summary>
        private bool handingOff, downloaded;

        internal bool IsWorking { get { return working; } }
        internal string StatusText { get { return status.Text; } }
        internal string ActionText { get { return action.Text; } }

        public UpdateWindow() : this(new UpdateClient()) { }

        internal UpdateWindow(UpdateClient updateClient)
        {
            client = updateClient;
            DialogDesign.Update(this, status, notes, progress, action, cancelButton, false);
            status.Text = "Ready to check for updates.";
            notes.Text = "Updates are checked only when you ask. Your saved PCs and settings are kept.";
            cancelButton.Text = "Close";
            cancelButton.Click += delegate { Close(); };
            action.Text = "Check again";
            action.Click += async delegate { await Proceed(); };
            // While the installer is starting, closing is refused. Otherwise any pending check or
            // download is cancelled through the shared token.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (handingOff) e.Cancel = true; else cancel.Cancel(); };
            // The client and the token source are disposed only after FormClosing has already
            // cancelled the token.
            FormClosed += delegate { client.Dispose(); cancel.Dispose(); };
            Shown += async delegate { await Check(); };
        }

        private async Task Check()
        {
            await Work(async delegate
            {
                status.Text = "Checking for updates...";
                available = await client.Check(cancel.Token);
                // The form may have closed during the await, so this returns before touching its
                // controls.
                if (IsDisposed) return;
                Text = client.PreviewEnabled ? "AldeVel updates — Preview enabled" : "AldeVel updates — Public releases";
                DialogDesign.UpdateReleaseInfo(this, available, client.PreviewEnabled);
                if (available.IsNewerThan(UpdateTrust.Installed))
                {
                    status.Text = (available.Release.channel == "preview" ? "Preview " : "Version ") + available.Release.version + " is available.";
                    notes.Text = available.Release.notes;
                    action.Text = "Download update";
                }
                else
                {
                    status.Text = "You're up to date (" + UpdateTrust.Installed + ").";
                    notes.Text = "There is no newer release available. Your app is unchanged.";
                    // Clearing this makes Proceed run Check on the next click.
                    available = null;
                    action.Text = "Check again";
                }
            });
        }

        private async Task Proceed()
        {
            if (working) return;
            if (available == null) { await Check(); return; }
            await Work(async delegate
            {
                if (!downloaded)
                {
                    // This runs before a stage folder is made and before any download. A failure
                    // here reaches Work's catch and appears as the status text.
                    UpdateInstaller.CheckWritable(Assembly.GetExecutingAssembly().Location);
                    folder = UpdateInstaller.NewStage();
                    status.Text = "Downloading update...";
                    await client.Download(available, folder, new Progress<int>(ReportDownloadProgress), cancel.Token);
                    if (IsDisposed) return;
                    downloaded = true;
                    progress.Value = 100;
                    status.Text = "Update verified and ready. Restart when you're ready.";
                    action.Text = "Restart and update";
                    // Installing waits for a second click on the same button.
                    return;
                }
                // Set before Begin so the window cannot close mid hand-off. Work's finally
                // re-enables the cancel button afterwards.
                handingOff = true; cancelButton.Enabled = false;
                status.Text = "Preparing to restart...";
                try
                {
                    await UpdateInstaller.Begin(folder, available, cancel.Token);
                    // Cleared on success so Close is not refused. If Begin throws, the finally
                    // clears it so the user can close again.
                    handingOff = false;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                finally { if (handingOff) handingOff = false; }
            });
        }

        private async Task Work(Func<Task> job)
        {
            if (working) return;
            working = true;
            action.Enabled = false;
            try
            {
                await job();
            }
            catch (OperationCanceledException)
            {
                // A cancellation the form did not request is reported as a slow service. A
                // cancellation caused by closing stays silent.
                if (!IsDisposed && !cancel.IsCancellationRequested) status.Text = "The update service took too long. Please try again.";
            }
            catch (Exception ex)
            {
                if (!IsDisposed) status.Text = "Could not update: " + ex.Message;
            }
            finally
            {
                working = false;
                if (!IsDisposed) { action.Enabled = true; cancelButton.Enabled = true; }
            }
        }

        /// <summary>
        /// Progress&lt;int&gt; was created on the UI thread, so these reports arrive there and can
        /// set controls directly.
        /// </summary>
        private void ReportDownloadProgress(int percent)
        {
            if (!IsDisposed) { progress.Value = percent; status.Text = "Downloading update... " + percent + "%"; }
        }
    }
}
