/*
 * Drives the form's startup and network connection. Start builds the Engine on a background
 * thread, starts the poll timer, and then either opens the connection setup or connects. The
 * connect, stop and status handlers all run through Action, which uses the busy flag to ignore
 * overlapping requests and reports any exception through ShowError. ConnectNetworkWithRetry passes
 * StartNetwork to RunStartupAttempts, which retries only two known startup failures and makes at
 * most three attempts.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AldeVel
{
    public sealed partial class RemoteForm : Form
    {
        private async void PeerActivated(object sender, EventArgs e)
        {
            // Activating a peer connects only when no description is being edited and the
            // activation did not come from a chat action click.
            if (editingDescriptionId == null && !chatActionClick)
                await ConnectSelectedAsync();
        }

        private async void Connect(object sender, EventArgs e)
        {
            await Action(async () => await ConnectNetworkWithRetry());
        }

        private async void StopNetwork(object sender, EventArgs e)
        {
            // Local capture stops before Action runs, so it stops even when Action returns early
            // because another action is still busy.
            StopLocalCapture();
            await Action(async () =>
            {
                Render(await engine.Call<Snapshot>(new { command = "stop" }));
            });
        }

        private async void RefreshStatus(object sender, EventArgs e)
        {
            await Action(async () =>
            {
                Render(await engine.Call<Snapshot>(new { command = "status", changes = true }));
            });
        }

        private async void Poll(object sender, EventArgs e) { await Poll(); }

        private async void Start(object sender, EventArgs e)
        {
            // Setting busy before the engine exists makes Action calls during construction return
            // without doing anything.
            busy = true;
            UpdateButtons();
            try
            {
                Engine newEngine = await Task.Run(delegate { return new Engine(); });
                // If the form closed while the engine was being built, the new engine is disposed
                // rather than assigned to a form that is going away.
                if (closing || IsDisposed) { newEngine.Dispose(); return; }
                engine = newEngine;
                busy = false;
                if (!closing && !IsDisposed) timer.Start();
                // When QuickSupport.Ticket is set, startup does not load options or connect
                // automatically.
                if (QuickSupport.Ticket != null) return;
                if (serviceSettings == null || !serviceSettings.IsComplete) {
                    LoadInstalledOptions();
                    // Settings are reloaded once. If they are still incomplete, the setup menu
                    // opens and startup ends without connecting.
                    if (serviceSettings == null || !serviceSettings.IsComplete) OpenDesktopOptions();
                    return;
                }
                // This works only because busy was cleared above. While busy is still true, Action
                // returns at once.
                await Action(async () => await ConnectNetworkWithRetry());
            }
            catch (Exception ex)
            {
                if (!closing && !IsDisposed) ShowError(ex.Message);
            }
            finally
            {
                busy = false;
                if (!closing && !IsDisposed) UpdateButtons();
            }
        }

        // Reads connection-service.json again (it may have been added beside the app since the window opened).
        private void LoadInstalledOptions()
        {
            try { serviceSettings = QuickSupport.Active ? QuickSupport.Settings : ServiceSettings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connection-service.json")); }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        private void OpenDesktopOptions()
        {
            // An error that is already on screen is kept and not replaced by this message.
            if (result.ForeColor != AppTheme.Error) ShowError("Connection setup is missing. Extract the complete AldeVel download including connection-service.json.");
            if (optionsButton.Visible && Visible) optionsMenu.Show(optionsButton, new System.Drawing.Point(0, optionsButton.Height));
        }

        private async Task ConnectNetworkWithRetry()
        {
            state.ForeColor = muted;
            Snapshot s = await RunStartupAttempts(
                StartNetwork,
                ms => Task.Delay(ms),
                text => state.Text = text,
                () => closing || IsDisposed);
            if (s != null && !closing && !IsDisposed)
            {
                Render(s);
                SaveName(pcName.Text);
            }
        }

        private static async Task<Snapshot> RunStartupAttempts(Func<Task<Snapshot>> connect, Func<int, Task> delay, Action<string> status, Func<bool> cancelled)
        {
            // Example: if attempt 0 fails with a retryable message, the wait is 2000 ms. If
            // attempt 1 fails the same way, the wait is 4000 ms. If attempt 2 fails, an
            // IOException is thrown that wraps the last error.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (cancelled()) return null;
                status("Connecting to AldeVel when the network is ready...");
                try { return await connect(); }
                catch (Exception ex)
                {
                    // Whether to retry depends on exact message text. Any other exception is
                    // rethrown at once, with no delay.
                    bool retryable = ex.Message == "The startup connection timed out." || ex.Message == "The network is temporarily unavailable during startup.";
                    if (!retryable) throw;
                    SessionLog.Write("startup connection", ex.Message + " Attempt " + (attempt + 1) + " of 3.");
                    if (attempt == 2) throw new IOException("Could not connect after three attempts. Check your internet connection, then click Connect network.", ex);
                    if (cancelled()) return null;
                    status((ex.Message == "The startup connection timed out." ? "Connection timed out" : "Network temporarily unavailable") + " - retrying...");
                }
                await delay(attempt == 0 ? 2000 : 4000);
            }
            return null;
        }

        private async Task Action(Func<Task> action)
        {
            // Requests are dropped silently while another action runs, before the engine exists,
            // or while the form is closing.
            if (busy || engine == null || closing) return;
            actionGeneration++;
            busy = true;
            UpdateButtons();
            // lastError is cleared only after the action finishes without throwing.
            try { result.ForeColor = AppTheme.Muted; await action(); lastError = ""; }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { busy = false; if (!closing && IsHandleCreated) UpdateButtons(); }
        }
    }
}
