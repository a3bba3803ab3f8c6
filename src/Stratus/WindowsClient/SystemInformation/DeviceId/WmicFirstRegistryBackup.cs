using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId
{
    /// <summary>
    /// Looks up the device ID with wmic first and in the registry second.
    /// </summary>
    public class WmicFirstRegistryBackup : IDeviceIdRetriever
    {
        public Option<string> RetrieveDeviceId()
        {
            return DeviceIdSources.FromWmic().Else(DeviceIdSources.FromRegistry);
        }
    }
}
