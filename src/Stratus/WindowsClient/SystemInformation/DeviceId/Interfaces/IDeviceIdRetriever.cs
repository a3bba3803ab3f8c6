/*
 * Device ID as an Option; both client hosts throw on None.
 */
using Optional;

namespace Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces
{
    public interface IDeviceIdRetriever
    {
        Option<string> RetrieveDeviceId();
    }
}
