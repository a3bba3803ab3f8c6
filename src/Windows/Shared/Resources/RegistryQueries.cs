/*
 * Names the registry values that the Windows programs read and write under the product's key in
 * the local machine hive. Every query shares that hive and the key path from
 * ApplicationConstants.RegistryName, and the queries differ only in the value name.
 * RegistryManager resolves each query against a RegistryView that the caller chooses.
 */
using Microsoft.Win32;
using Windows.Shared.SettingsManagement;

namespace Windows.Shared.Resources
{
    /// <summary>
    /// Values under the product key in HKLM.
    /// </summary>
    public static class RegistryQueries
    {
        public static readonly RegistryQuery RegistryLogLevel = Product("LogLevel");
        public static readonly RegistryQuery RegistryPlapLogLevel = Product("PlapLogLevel");
        public static readonly RegistryQuery RegistryUpdaterIsEnabled = Product("UpdaterEnabled");
        public static readonly RegistryQuery RegistryAutoUpdateRebootRequiredQuery = Product("AutoUpdateRebootRequired");
        public static readonly RegistryQuery RegistryApplicationInstallationDirectory = Product("InstallDir");
        public static readonly RegistryQuery RegistryDeviceId = Product("DeviceId");
        public static readonly RegistryQuery RegistryControllerUrl = Product("ControllerUrl");
        public static readonly RegistryQuery RegistryProvider = Product("Provider");

        /// <summary>
        /// Each call builds a new query object, and the static fields above hold the only
        /// instances.
        /// </summary>
        private static RegistryQuery Product(string name)
        {
            return new RegistryQuery(RegistryHive.LocalMachine, ApplicationConstants.RegistryName, name);
        }
    }
}
