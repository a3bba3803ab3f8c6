using System;
using Microsoft.Win32;
using Shared.Debug;
using Shared.Proxy;
using Windows.Shared.Resources;

namespace Stratus.WindowsClient.Proxy
{
    public class WindowsProxyAutoConfig : IProxyAutoConfig
    {
        private const string InternetSettingsPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private static readonly string[] SavedValueNames = { "AutoConfigURL", "ProxyEnable", "ProxyServer" };

        /// <summary>
        /// Keeps the user's current Internet settings under the product key, so they can be put
        /// back later; a value that is not set is removed there too. A failure is only logged.
        /// </summary>
        public static void SaveCurrentInternetConfiguration()
        {
            try
            {
                using var current = Registry.CurrentUser.OpenSubKey(InternetSettingsPath);
                using var saved = Registry.CurrentUser.CreateSubKey(ApplicationConstants.RegistryName + @"\InternetSettings");
                foreach (var name in SavedValueNames)
                {
                    var value = current?.GetValue(name);
                    if (value != null)
                    {
                        saved.SetValue(name, value);
                    }
                    else
                    {
                        saved.DeleteValue(name, false);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Saving the Internet settings failed: {e.Message}");
            }
        }
    }
}
