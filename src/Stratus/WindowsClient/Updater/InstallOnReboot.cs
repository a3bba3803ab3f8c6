/*
 * Finishes a pending update after a restart. When a registry flag marks the reboot step as
 * required, it looks up the installation directory, recursively deletes the ".cleanup" folder
 * inside it if one exists, and then resets the flag so later runs return early.
 */
using System.IO;
using Microsoft.Win32;
using Shared.Debug;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using Shared.Utility;

namespace Stratus.WindowsClient.Updater {
    public static class InstallOnReboot {
        public static void Install() {
            // Only a stored value of exactly 1 counts as pending; any other value skips all work.
            var needsRebootCompletion = RegistryManager.ReadRegValueInt(RegistryQueries.RegistryAutoUpdateRebootRequiredQuery, RegistryView.Default) == 1;
            if (!needsRebootCompletion) {
                Log.Info("Installation is not required");
                return;
            }

            var installdir = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationInstallationDirectory, RegistryView.Default);
            // Returning here leaves the flag at 1, so the next call tries again.
            if (string.IsNullOrEmpty(installdir)) {
                Log.Info($"Installdir '{installdir}' empty");
                return;
            }

            Log.Info("Running installation after reboot");
            CleanUpTempInstallationDirs(installdir);
            Log.Info("Installation finished");
            // The flag is reset even when no cleanup folder was found.
            RegistryManager.WriteRegValue(RegistryQueries.RegistryAutoUpdateRebootRequiredQuery, 0, RegistryView.Default);
        }

        private static void CleanUpTempInstallationDirs(string installDir)
        {
            var tempDir = Path.Combine(installDir, ".cleanup");
            if (!Directory.Exists(tempDir)) {
                Log.Info("No cleanup dir");
                return;
            }

            Log.Info("Removing .cleanup folder");
            Filesystem.RemoveFolder(tempDir, true);
        }
    }
}
