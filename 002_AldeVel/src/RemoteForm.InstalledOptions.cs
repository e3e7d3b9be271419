/*
 * Installed-mode option setup amounts to initializing the host start notice.
 */
using System.Windows.Forms;
using AldeVel;

namespace AldeVel {
public sealed partial class RemoteForm {
private void InitializeInstalledOptions() {
InitializeHostStartNotice();
}
}
}
