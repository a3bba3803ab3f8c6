/*
 * Holds the startup steps that the Windows service variants share. SetupLog has to come first,
 * because it is the only place that creates the SettingsManager that CreateConfiguration and the
 * subclasses use. UpgradeRequired, PreMigration and PostMigration carry the user settings of an
 * earlier version into this one. CreateConfiguration builds one WindowsLogicConfiguration whose
 * parts share the same ActionCenter, AppConfiguration and version update logic. Start, which each
 * variant supplies, runs the service with that configuration.
 */
using System;
using Optional;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.Config;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Cryptography;
using Shared.Debug;
using Shared.FIDO2;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Script;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using SecureStorage = Stratus.WindowsClient.SettingsManagement.SecureStorage;
using Settings = Torlavio.Stratus.WindowsClient.Properties.Application;

namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// What the Windows service variants share: the device ID is looked up registry first, then
    /// WMI, secrets go to the service keychain and the system settings are migrated.
    /// </summary>
    public abstract class ServiceApplication : IWindowsApplication
    {
        private readonly string _logName;

        protected ServiceApplication(string logName)
        {
            _logName = logName;
        }

        protected SettingsManager SettingsManager { get; private set; }

        public virtual void SetupLog(LogLevel parsedLogLevel)
        {
            SettingsManager = new SettingsManager();

            // Whichever of the stored and the parsed level has the lower enum value wins; when the
            // two are equal, the parsed one is used.
            Log.Level = SettingsManager.LogLevel < parsedLogLevel
                ? SettingsManager.LogLevel
                : parsedLogLevel;

            Log.Logger = new CompositeLogger(new FileLog(ProgramPaths.GetLogsPath(ApplicationConstants.Id), _logName));
        }

        public bool UpgradeRequired()
        {
            return Settings.Default.UpgradeRequired;
        }

        public void PreMigration()
        {
            // Migrate may copy an earlier user.config into place, so Reload makes the settings
            // object read that file instead of the values it loaded before.
            Migrate.PreMigration(MigrateType.System);
            Settings.Default.Reload();
        }

        public void PostMigration()
        {
            Settings.Default.Reload();
            // Upgrade takes over the values from the previous version's settings. Clearing
            // UpgradeRequired and saving keeps the next start from migrating again.
            Settings.Default.Upgrade();
            Settings.Default.UpgradeRequired = false;
            Settings.Default.Save();
        }

        public WindowsLogicConfiguration CreateConfiguration()
        {
            var secureStorage = new SecureStorage(new CertificateManager(ApplicationConstants.CertificateStoreName),
                new Keychain(ServiceConstants.ServiceKeychainTargetPrefix));
            var actionCenter = new ActionCenter(new AlwaysAcceptShortcutHandler(), ClientType.Default);
            var deviceIdRetriever = new RegistryFirstWmicBackup();

            // MatchNone runs only when neither the registry nor wmic gave a device ID. It logs and
            // throws, which ends configuration creation.
            deviceIdRetriever.RetrieveDeviceId().MatchNone(() =>
            {
                Log.Error("Device ID not found. Please re-install.");
                throw new ApplicationException("DeviceId doesn't exist!");
            });

            // One update logic instance goes into both the returned configuration and the
            // LogicFactory.
            var versionUpdateLogic = CreateVersionUpdateLogic();
            var config = new AppConfiguration(SettingsManager, secureStorage)
            {
                SystemInformationProvider = new SystemInformationProvider(deviceIdRetriever),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(SettingsManager,
                    new() { new PowerShellScriptExtension(), new VbScriptExtension() }),
                PlatformTools = new UserPlatformTools(),
                FIDO2Communication = new FIDO2OverUSBCommunication()
            };
            // The logic talks to the VPN pipe with the fixed 5000 ms connect timeout of
            // TimeoutSettings. Reading it throws if SetupLog has not run.
            var logicCommunication = new PipeClientFactory(ServiceConstants.VpnPipeName, SettingsManager.TimeoutSettings.ConnectionTimeout);

            return new WindowsLogicConfiguration
            {
                VersionUpdateLogic = versionUpdateLogic,
                ActionCenter = actionCenter,
                AppConfiguration = config,
                LogicFactory = new LogicFactory(config, logicCommunication, actionCenter, versionUpdateLogic, ClientType.Default),
                ConfiguratorManager = new ConfiguratorManager(config),
                SecureStorage = secureStorage
            };
        }

        public bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic)
        {
            // The && short-circuits, so StartUpdating is called only when an update is pending,
            // and the result is true only when both calls return true.
            return updateLogic.HasPendingVersionUpdate() && updateLogic.StartUpdating();
        }

        public abstract void Start(WindowsLogicConfiguration windowsConfig);

        protected abstract IVersionUpdateLogic CreateVersionUpdateLogic();
    }
}
