/*
 * Update logic whose gate closes for the rest of this instance's life after the first successful
 * install, while failed attempts leave it open so a later trigger can retry.
 */
namespace Stratus.WindowsClient.Updater {
    public class WindowsPlapVersionUpdateLogic : WindowsServiceVersionUpdateLogic {
        private const string InstallerArgs = "/S /L /X";
        private bool _waitingForReboot;

        public WindowsPlapVersionUpdateLogic() : base(InstallerArgs) {
        }

        protected override bool CanTriggerUpdate() {
            return !_waitingForReboot;
        }

        protected override void OnUpdateError() {
        }

        protected override void OnUpdateSuccessfullyFinished() {
            _waitingForReboot = true;
        }
    }
}
