using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Shared.Debug;

namespace Stratus.WindowsClient
{
    public static class Migrate
    {
        /// <summary>
        /// When this version has no settings file yet, the newest settings file of another install
        /// of the product (for example one from another executable path) is copied in, so the
        /// Reload and Upgrade that follow start from it.
        /// </summary>
        public static void PreMigration(MigrateType type)
        {
            try
            {
                var current = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                if (File.Exists(current))
                {
                    Log.Debug($"Settings '{current}' exist, no {type} migration needed");
                    return;
                }

                var productFolder = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(current)));
                var previous = Directory.Exists(productFolder)
                    ? Directory.GetFiles(productFolder, "user.config", SearchOption.AllDirectories)
                        .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                    : null;
                if (previous == null)
                {
                    Log.Debug($"No earlier {type} settings found");
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(current));
                File.Copy(previous, current);
                Log.Info($"Migrated {type} settings from '{previous}'");
            }
            catch (Exception e)
            {
                Log.Warn($"Migrating {type} settings failed: {e.Message}");
            }
        }
    }
}
