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
        private async void EnterLogin(object sender, EventArgs e)
        {
            if (editingDescriptionId == null && !chatActionClick)
                await ConnectSelected();
        }

        private async void Connect(object sender, EventArgs e)
        {
            await Action(async () => await ConnectNetworkWithRetry());
        }

        private async void OpenSnapshot(object sender, EventArgs e)
        {
            StopLocalCapture();
            await Action(async () =>
            {
                Snapshot s = await engine.Call<Snapshot>(new { cmd = "stop" });
                Render(s);
            });
        }

        private async void RefreshStatus(object sender, EventArgs e)
        {
            await Action(async () =>
            {
                Snapshot s = await engine.Call<Snapshot>(new { cmd = "status", changes = true });
                Render(s);
            });
        }

        private async void Poll(object sender, EventArgs e) { await Poll(); }

        private async void Start(object sender, EventArgs e)
        {
            busy = true;
            UpdateButtons();
            try
            {
                Engine account = await Task.Run((Func<Engine>)delegate { return new Engine(); });
                if (closing || IsDisposed) { account.Dispose(); return; }
                engine = account;
                busy = false;
                await Action(async () => await ConnectNetworkWithRetry());
                if (!closing && !IsDisposed) timer.Start();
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

        private async Task ConnectNetworkWithRetry()
        {
            Snapshot s = await RunStartupAttempts(
                () => Call<Snapshot>(new { cmd = "connect_network", pcName = pcName.Text.Trim() }),
                ms => Task.Delay(ms),
                text => ShowError(text),
                () => closing || IsDisposed);
            if (s != null && !closing && !IsDisposed)
            {
                Render(s);
                SaveName(pcName.Text);
            }
        }

        private static async Task<Snapshot> RunStartupAttempts(Func<Task<Snapshot>> connect, Func<int, Task> delay, Action<string> status, Func<bool> cancelled)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (cancelled()) return null;
                try { return await connect(); }
                catch (Exception ex)
                {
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
            if (busy || engine == null || closing) return;
            actionGeneration++;
            busy = true;
            UpdateButtons();
            try { await action(); lastError = ""; }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { busy = false; if (!closing) UpdateButtons(); }
        }
    }
}
