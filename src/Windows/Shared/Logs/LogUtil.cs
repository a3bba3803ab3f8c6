/*
 * Reads a log level from one of two registry values in the 32-bit registry view and parses it
 * case-insensitively into LogLevel. Both public readers share ReadLogLevelKey, which returns false
 * when the value is empty or unparseable.
 */
using Microsoft.Win32;
using Shared.Debug;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;

namespace Windows.Shared.Logs
{
    public static class LogUtil
    {
        public static bool ReadLogLevelRegistry(out LogLevel parsedLogLevel)
        {
            return ReadLogLevelKey(RegistryQueries.RegistryLogLevel, out parsedLogLevel);
        }

        public static bool ReadPlapLogLevelRegistry(out LogLevel parsedLogLevel)
        {
            return ReadLogLevelKey(RegistryQueries.RegistryPlapLogLevel, out parsedLogLevel);
        }

        private static bool ReadLogLevelKey(RegistryQuery query, out LogLevel parsedLogLevel)
        {
            var logLevel = RegistryManager.ReadRegValue(query, RegistryView.Registry32);
            
            if (!string.IsNullOrEmpty(logLevel) && System.Enum.TryParse(logLevel, true, out parsedLogLevel))
            {
                return true;
            }
            
            // This assignment is needed because the empty check can skip TryParse, which would
            // leave the out value unassigned. On failure, callers get Trace together with false.
            parsedLogLevel = LogLevel.Trace;
            return false;
        }
    }
}
