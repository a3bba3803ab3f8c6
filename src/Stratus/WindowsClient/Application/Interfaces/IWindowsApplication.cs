/*
 * Contract for a Windows client host: logging setup, settings migration checks, building a
 * WindowsLogicConfiguration, update checks and starting the logic until it exits.
 */
using Shared.Debug;
using Shared.Client.Logic;
using Shared.Client.Logic.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate;

namespace Stratus.WindowsClient.Application.Interfaces
{
    public interface IWindowsApplication
    {
        void SetupLog(LogLevel parsedLogLevel);
        bool UpgradeRequired();
        void PreMigration();
        void PostMigration();
        WindowsLogicConfiguration CreateConfiguration();
        bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic);
        void Start(WindowsLogicConfiguration windowsConfig);
    }
}
