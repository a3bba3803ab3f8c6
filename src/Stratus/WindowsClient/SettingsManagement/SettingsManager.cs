/*
 * Gives the client its settings from three places: the per-user application settings, fixed
 * values, and registry queries under the product key. The setters save at once, so a written value
 * survives a restart without a later Save call.
 */
using Microsoft.Win32;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using Settings = Torlavio.Stratus.WindowsClient.Properties.Application;

namespace Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    /// A fixed value, which the service uses as the connect timeout of the VPN pipe client.
    /// </summary>
    public class TimeoutSettings
    {
        /// <summary>
        /// In milliseconds.
        /// </summary>
        public int ConnectionTimeout => 5000;
    }

    /// <summary>
    /// The stored settings; the sign-in configuration comes from the registry under the product
    /// key.
    /// </summary>
    public class SettingsManager : ISettingsManager
    {
        /// <summary>
        /// Read only; this class offers no way to change the stored level.
        /// </summary>
        public LogLevel LogLevel => Settings.Default.LogLevel;

        public string InstallerDownloadTemporaryPath => ProgramPaths.TempEvsaTixPath;

        public TimeoutSettings TimeoutSettings { get; } = new TimeoutSettings();

        public string UpdateExecutableName
        {
            get => Settings.Default.UpdateExecutableName;
            set
            {
                Settings.Default.UpdateExecutableName = value;
                Settings.Default.Save();
            }
        }

        public bool HasPendingVersionUpdate
        {
            get => Settings.Default.HasPendingVersionUpdate;
            set
            {
                Settings.Default.HasPendingVersionUpdate = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Read from the registry on every access, not cached.
        /// </summary>
        public string ControllerUrl => RegistryManager.ReadRegValue(RegistryQueries.RegistryControllerUrl, RegistryView.Default);

        public string Provider => RegistryManager.ReadRegValue(RegistryQueries.RegistryProvider, RegistryView.Default);
    }
}
