/*
 * Update logic for one service mode that passes its own installer switches to the shared base,
 * lets only one update run at a time, and refuses to start while a process with the given name is
 * running.
 */
using System.Diagnostics;
using Shared.Debug;

namespace Stratus.WindowsClient.Updater {
    public class WindowsAlwaysOnVersionUpdateLogic : WindowsServiceVersionUpdateLogic {
        private const string InstallerArgs = "/S /O /X";
        private bool _installReady = true;

        public WindowsAlwaysOnVersionUpdateLogic() : base(InstallerArgs) {
        }

        protected override bool CanTriggerUpdate() {
            if (!_installReady) {
                return false;
            }
            var runningUcProcesses = Process.GetProcessesByName("EvsaTix SDP");
            if (runningUcProcesses.Length > 0) {
                Log.Info("User Client is running. Skipping auto-update until the next token renewal.");
                return false;
            }

            // The gate closes here and reopens only through the error or success hook.
            _installReady = false;
            return true;
        }

        protected override void OnUpdateError() {
            _installReady = true;
        }

        protected override void OnUpdateSuccessfullyFinished() {
            _installReady = true;
        }
    }
}
