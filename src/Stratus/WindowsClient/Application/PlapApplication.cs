using System;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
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
using Shared.Service.Configurator;
using Shared.Service.Configurator.ServiceHandler;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.Plap.RpcService;
using Stratus.WindowsClient.Script;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.Updater;
using Windows.Shared.Logs;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using SecureStorage = Stratus.WindowsClient.SettingsManagement.SecureStorage;
using Settings = Torlavio.Stratus.WindowsClient.Properties.Application;

namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// Startup variant for the Windows sign-in (PLAP) service: it serves the sign-in screen on
    /// the PLAP pipe and starts a login context for each Windows session.
    /// </summary>
    public class PlapApplication : IWindowsApplication
    {
        private SettingsManager _settingsManager;

        public void SetupLog(LogLevel parsedLogLevel)
        {
            _settingsManager = new SettingsManager();

            Log.Level = _settingsManager.LogLevel < parsedLogLevel
                ? _settingsManager.LogLevel
                : parsedLogLevel;

            if (LogUtil.ReadPlapLogLevelRegistry(out var logLevelRegistry))
            {
                Log.Level = logLevelRegistry;
            }

            Log.Logger = new CompositeLogger(new FileLog(ProgramPaths.GetLogsPath(ApplicationConstants.Id), "plap"));
        }

        public bool UpgradeRequired()
        {
            return Settings.Default.UpgradeRequired;
        }

        public void PreMigration()
        {
            Migrate.PreMigration(MigrateType.System);
            Settings.Default.Reload();
        }

        public void PostMigration()
        {
            Settings.Default.Reload();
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

            deviceIdRetriever.RetrieveDeviceId().MatchNone(() =>
            {
                Log.Error("Device ID not found. Please re-install.");
                throw new ApplicationException("DeviceId doesn't exist!");
            });

            var versionUpdateLogic = new WindowsPlapVersionUpdateLogic();
            var config = new AppConfiguration(_settingsManager, secureStorage)
            {
                SystemInformationProvider = new SystemInformationProvider(deviceIdRetriever),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(_settingsManager,
                    new() { new PowerShellScriptExtension(), new VbScriptExtension() }),
                PlatformTools = new UserPlatformTools(),
                FIDO2Communication = new FIDO2OverUSBCommunication()
            };
            var logicCommunication = new PipeClientFactory(ServiceConstants.VpnPipeName, _settingsManager.TimeoutSettings.ConnectionTimeout);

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
            return updateLogic.HasPendingVersionUpdate() && updateLogic.StartUpdating();
        }

        public void Start(WindowsLogicConfiguration windowsConfig)
        {
            InstallOnReboot.Install();

            var loginHandler = new PlapLoginHandler(windowsConfig.ActionCenter, windowsConfig.ConfiguratorManager);
            var contextFactory = new UserLoginContextFactory(new PlapPipeServiceListenerFactory(windowsConfig.ActionCenter),
                Path.Combine(AppContext.BaseDirectory, ApplicationConstants.Executable + ".exe"), Environment.ProcessPath);
            var contextHandler = new UserLoginContextHandler(contextFactory);
            var rpcService = new PlapJsonRpcService(loginHandler, new ConfigureParser(_settingsManager), contextHandler);
            var listenerFactory = new JsonRpcServiceListenerFactory(rpcService,
                new PipeServerFactory(ServiceConstants.PlapPipeServiceName, PipeServerFactory.AdminAccessRule, "plapService"));

            using var application = new App(windowsConfig.LogicFactory, listenerFactory);
            ServiceBase.Run(new PlapWindowsService(application, contextHandler));
            loginHandler.Dispose();
        }
    }
}
