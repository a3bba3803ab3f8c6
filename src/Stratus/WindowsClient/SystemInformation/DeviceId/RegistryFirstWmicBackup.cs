using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId
{
    /// <summary>
    /// Looks up the device ID in the registry first and with wmic second.
    /// </summary>
    public class RegistryFirstWmicBackup : IDeviceIdRetriever
    {
        public Option<string> RetrieveDeviceId()
        {
            return DeviceIdSources.FromRegistry().Else(DeviceIdSources.FromWmic);
        }
    }
}
