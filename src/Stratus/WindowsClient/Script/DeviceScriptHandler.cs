using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Stratus.WindowsClient.SettingsManagement;

namespace Stratus.WindowsClient.Script
{
    /// <summary>
    /// The device script handler of the configuration; no caller here runs scripts through it.
    /// </summary>
    public class DeviceScriptHandler : IDeviceScriptHandler
    {
        public DeviceScriptHandler(SettingsManager settingsManager, List<ScriptExtensionHandler> scriptExtensionHandlers)
        {
        }
    }
}
