/*
 * Update logic for another service mode, with the same one-at-a-time gate, no process check, and
 * its own installer switches.
 */
namespace Stratus.WindowsClient.Updater {
    public class WindowsHeadlessVersionUpdateLogic : WindowsServiceVersionUpdateLogic {
        private const string InstallerArgs = "/S /E /X";
        private bool _installReady = true;

        public WindowsHeadlessVersionUpdateLogic() : base(InstallerArgs) {
        }

        protected override bool CanTriggerUpdate() {
            if (!_installReady) {
                return false;
            }

            // Closing the gate makes further triggers fail until OnUpdateError or
            // OnUpdateSuccessfullyFinished reopens it.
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
