/*
 * Toggles instant support from one button and picks the action from state: cancel an activation in
 * progress, decline a pending quick setup, end an active session, or otherwise begin setup. Each
 * branch reports its errors through ShowError.
 */
using System;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel {
public sealed partial class RemoteForm {
private async Task ToggleQuickSupport() {
if (engine == null || current == null) return;
if (activating) {
activating = false;
try {
// The cancel target depends on whether this side is answering an incoming request.
await engine.Call<object>(new Request<string, string>("quick-cancel", incoming ? "viewer_answer" : "support_services"));
RestoreFromSupportError("Instant support cancelled.");
} catch (Exception ex) { ShowError(ex.Message); }
finally { UpdateButtons(); }
return;
}
if (quickSetup) {
quickSetup = false;
try {
await engine.Call<object>("quick-decline");
triggered = false;
UpdateButtons();
} catch (Exception ex) {
ShowError(ex.Message);
}
return;
}
if (QuickSupport.Active) {
QuickSupport.Ticket = null;
triggered = false;
UpdateSupportText(true, "Stopping instant support");
try {
await QuickSupport.EndAsync(engine);
QuickSupport.Ticket = null;
UpdateButtons();
RestoreFromSupportError("Instant support stopped.");
} catch (Exception ex) {
ShowError(ex.Message);
UpdateButtons();
}
} else {
PrepareQuickSetup();
}
}
}
}
