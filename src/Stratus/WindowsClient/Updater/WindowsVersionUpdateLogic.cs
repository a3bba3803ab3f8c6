/*
 * Update logic for the normal application. The shared base handles triggering and downloading,
 * while this class makes sure the temp folder exists, stores the downloaded installer path in
 * settings and checks its certificate. StartUpdating does not run the installer itself; it hands
 * the stored path over a pipe to a separate updater service and shows an error message to the user
 * on every failure path.
 */
using System;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Stratus.WindowsClient.SettingsManagement;
using Windows.Shared.Updater;

namespace Stratus.WindowsClient.Updater
{
    public class WindowsVersionUpdateLogic : VersionUpdateLogic
    {
        private readonly SettingsManager _settingsManager;

        public WindowsVersionUpdateLogic(SettingsManager settingsManager, IActionCenterProvider actionCenter,
            string installerDownloadTempPath) : base(settingsManager, actionCenter, installerDownloadTempPath)
        {
            _settingsManager = settingsManager;
        }

        protected override bool OnTriggerUpdate(string url)
        {
            // Returns false when the folder is missing and cannot be created; when it already
            // exists or was created, it returns true.
            if (!Directory.Exists(InstallerDownloadTempPath)) {
                try
                {
                    Directory.CreateDirectory(InstallerDownloadTempPath);
                }
                catch (Exception e)
                {
                    Log.Warn($"Could not find or create path {InstallerDownloadTempPath} with reason {e.Message}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Keeping the path in settings lets StartUpdating find the installer later.
        /// </summary>
        protected override void OnDownloadComplete(string filePath) => _settingsManager.UpdateExecutableName = filePath;

        protected override bool VerifyInstaller(string filePath) => Verification.VerifyCert(filePath);

        public override bool StartUpdating()
        {
            var installerPath = _settingsManager.UpdateExecutableName;
            // The path is read from settings, so a missing or removed file is caught here before
            // the service is contacted.
            if (!File.Exists(installerPath)) {
                Log.Error($"Could not start update because installer executable could not be found in path {installerPath}");
                ShowError(new ErrorMessage(DisplayMessages.ClientUpdateStartError));
                return false;
            }

            using(var client = new UpdaterClient())
            {
                try
                {
                    client.Start();
                }
                catch (Exception e)
                {
                    Log.Warn($"Could not start connection to update service with reason {e.Message}");

                    ShowError(new ErrorMessage(DisplayMessages.ClientUpdateServiceError));
                    return false;
                }

                try {
                    // The pending flag is cleared before the request is sent, so it stays cleared
                    // even when the service refuses or the call throws.
                    SettingsManager.HasPendingVersionUpdate = false;
                    if (client.TryUpdate(installerPath)) {
                        return true;
                    }

                    Log.Warn($"Update service could not start the installer, check service logs");
                } catch (Exception e) {
                    Log.Warn($"Could not send update message to service with reason {e.Message}");
                }
            }

            // Reached when the service answered false or the request threw.
            ShowError(new ErrorMessage(DisplayMessages.ClientUpdateStartError));
            return false;
        }
    }
}
