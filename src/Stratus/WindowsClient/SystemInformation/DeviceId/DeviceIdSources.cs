/*
 * Provides two sources of the device ID, each returning an Option so that the retriever classes
 * can chain them with Else: the computer UUID reported by wmic, and the device ID value in the
 * registry.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Optional;
using Shared.Debug;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.SystemInformation.DeviceId
{
    internal static class DeviceIdSources
    {
        /// <summary>
        /// The UUID that wmic reports for the computer; none when wmic fails or reports none. Redirected,
        /// wmic writes UTF-16.
        /// </summary>
        public static Option<string> FromWmic()
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo("wmic", "path Win32_ComputerSystemProduct get UUID")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.Unicode
                });
                // The output is read to the end before WaitForExit, so a full pipe buffer cannot
                // stall wmic. Trimming drops the carriage returns, and blank lines are skipped.
                var lines = process.StandardOutput.ReadToEnd().Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0);
                process.WaitForExit();
                // The first remaining line is the UUID column header, so the second line is the
                // value; with fewer lines the result is None.
                return lines.Skip(1).FirstOrDefault().SomeNotNull();
            }
            catch (Exception e)
            {
                Log.Debug($"Reading the device ID with wmic failed: {e.Message}");
                return Option.None<string>();
            }
        }

        public static Option<string> FromRegistry()
        {
            var deviceId = RegistryManager.ReadRegValue(RegistryQueries.RegistryDeviceId, RegistryView.Default);
            // A null or empty value counts as none.
            return string.IsNullOrEmpty(deviceId) ? Option.None<string>() : deviceId.Some();
        }
    }
}
