/*
 * Builds the folders the client uses: a product folder under the temp path for update installers,
 * and a Logs folder under local application data.
 */
using System;
using System.IO;
using Windows.Shared.Resources;

namespace Stratus.WindowsClient.SettingsManagement
{
    public static class ProgramPaths
    {
        /// <summary>
        /// The folder of installers downloaded for an update.
        /// </summary>
        public static string TempEvsaTixPath => Path.Combine(Path.GetTempPath(), ApplicationConstants.Id);

        public static string GetLogsPath(string id)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), id, "Logs");
        }
    }
}
