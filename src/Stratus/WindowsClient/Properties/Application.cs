/*
 * Per-user settings stored in user.config through ApplicationSettingsBase. Default is one
 * synchronized instance, so every reader and writer shares the same values. Each property reads
 * and writes the indexer under its own name.
 */
using System.Configuration;

namespace Torlavio.Stratus.WindowsClient.Properties
{
    /// <summary>
    /// The application's user settings, kept per version in user.config.
    /// </summary>
    internal sealed class Application : ApplicationSettingsBase
    {
        public static Application Default { get; } = (Application)Synchronized(new Application());

        /// <summary>
        /// Defaults to true, so a version without its own user.config reports that an upgrade is
        /// needed until PostMigration clears the flag.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get => (bool)this[nameof(UpgradeRequired)];
            set => this[nameof(UpgradeRequired)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool HasPendingVersionUpdate
        {
            get => (bool)this[nameof(HasPendingVersionUpdate)];
            set => this[nameof(HasPendingVersionUpdate)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UpdateExecutableName
        {
            get => (string)this[nameof(UpdateExecutableName)];
            set => this[nameof(UpdateExecutableName)] = value;
        }

        /// <summary>
        /// Info unless user.config holds another level.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Info")]
        public global::Shared.Debug.LogLevel LogLevel
        {
            get => (global::Shared.Debug.LogLevel)this[nameof(LogLevel)];
            set => this[nameof(LogLevel)] = value;
        }
    }
}
