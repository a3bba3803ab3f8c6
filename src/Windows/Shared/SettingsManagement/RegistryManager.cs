using System;
using Microsoft.Win32;
using Shared.Debug;

namespace Windows.Shared.SettingsManagement
{
    /// <summary>
    /// A registry value: hive, key path and value name.
    /// </summary>
    public class RegistryQuery
    {
        public RegistryQuery(RegistryHive hive, string path, string name)
        {
            Hive = hive;
            Path = path;
            Name = name;
        }

        public RegistryHive Hive { get; }
        public string Path { get; }
        public string Name { get; }
    }

    public static class RegistryManager
    {
        /// <summary>
        /// A missing key or value, or one that cannot be read, gives null.
        /// </summary>
        public static string ReadRegValue(RegistryQuery query, RegistryView view)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(query.Hive, view);
                using var key = baseKey.OpenSubKey(query.Path);
                return key?.GetValue(query.Name)?.ToString();
            }
            catch (Exception e)
            {
                Log.Debug($"Reading registry value '{query.Path}\\{query.Name}' failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Gives -1 when the value is missing or not a number.
        /// </summary>
        public static int ReadRegValueInt(RegistryQuery query, RegistryView view)
        {
            return int.TryParse(ReadRegValue(query, view), out var value) ? value : -1;
        }

        public static void WriteRegValue(RegistryQuery query, object value, RegistryView view)
        {
            using var baseKey = RegistryKey.OpenBaseKey(query.Hive, view);
            using var key = baseKey.CreateSubKey(query.Path);
            key.SetValue(query.Name, value);
        }
    }
}
