/*
 * Reports the client version as the text of this assembly's version, or null when the assembly has
 * no version.
 */
using Shared.Client.App.Interfaces;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation
{
    public class SystemInformationProvider : ISystemInformationProvider
    {
        public SystemInformationProvider(IDeviceIdRetriever deviceIdRetriever)
        {
        }

        public string GetClientVersion()
        {
            return typeof(SystemInformationProvider).Assembly.GetName().Version?.ToString();
        }
    }
}
