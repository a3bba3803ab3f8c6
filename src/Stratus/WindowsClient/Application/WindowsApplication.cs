/*
 * Runs the normal Windows client. It sets up logging, runs settings migration and builds a logic
 * configuration that reaches the VPN driver over a named pipe. It then hosts that logic behind a
 * UI pipe or a local websocket listener until exit. SetupLog must run first, because it creates
 * the SettingsManager that the cleanup task, update logic, pipe timeout and script handler read. A
 * registry value decides whether the real update logic is used. Start holds the same named mutex
 * as the proxy host, so only one instance of either mode runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using Optional;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Debug.Interfaces;
using Shared.Client.Config;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Service;
using Shared.FIDO2;
using Shared.Utility;
using Windows.Shared.Logs;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using Windows.Shared.Service;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Script;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.Updater;
using Microsoft.Win32;
using SecureStorage = Stratus.WindowsClient.SettingsManagement.SecureStorage;
using RegistryManager = Windows.Shared.SettingsManagement.RegistryManager;
using Settings = Torlavio.Stratus.WindowsClient.Properties.Application;

namespace Stratus.WindowsClient.Application
{
    public class WindowsApplication : IWindowsApplication
    {
        private readonly ClientOptions _clientOptions;
        /// <summary>
        /// Created in SetupLog and null before it, so the cleanup task and CreateConfiguration
        /// depend on SetupLog having run.
        /// </summary>
        SettingsManager _settingsManager;
        public WindowsApplication() : this(new ClientOptions())
        {
        }

        public WindowsApplication(ClientOptions clientOptions)
        {
            _clientOptions = clientOptions;
        }

        public void SetupLog(LogLevel parsedLogLevel)
        {
            _settingsManager = new SettingsManager();

            // First the lower of the stored and parsed levels; a registry level, when present,
            // then replaces it.
            Log.Level = _settingsManager.LogLevel < parsedLogLevel
                ? _settingsManager.LogLevel
                : parsedLogLevel;

            // When ReadLogLevelRegistry returns true its level wins outright, even if it is higher
            // than both values above.
            if (LogUtil.ReadLogLevelRegistry(out var logLevelRegistry))
            {
                Log.Level = logLevelRegistry;
            }

            FileLog fileLog = null;
            ConsoleLog consoleLog = null;

            if (!_clientOptions.NoLogToFile)
            {
                fileLog = new FileLog(ProgramPaths.GetLogsPath(ApplicationConstants.Id));
            }

            if (_clientOptions.LogToConsole)
            {
                consoleLog = new ConsoleLog();
            }

            Log.Logger = new CompositeLogger(fileLog, consoleLog);
        }

        public bool UpgradeRequired()
        {
            return Settings.Default.UpgradeRequired;
        }

        public void PreMigration()
        {
            Log.Debug("Removing install downloaded files");
            
            // Cleanup is started on a background task and not awaited, so the migration below runs
            // while the folder is being emptied.
            RunCleanUpAutoUpdate();
            Migrate.PreMigration(MigrateType.Application);
            // Reload rereads settings from storage, dropping in-memory values once
            // Migrate.PreMigration has run.
            Settings.Default.Reload();
            
            Log.Debug("Pre-migration finished");
        }

        private void RunCleanUpAutoUpdate()
        {
            // The task reads _settingsManager when it runs. Any exception from deleting files is
            // caught inside the task and only logged as a warning, so a failed cleanup never fails
            // migration.
            Task.Factory.StartNew(() =>
            {
                var downloadPath = _settingsManager.InstallerDownloadTemporaryPath;
                try
                {
                    downloadPath.RemoveFilesInFolder(true);
                }
                catch (Exception)
                {
                    Log.Warn("Failed to clean download folder '" + downloadPath + "'.");
                }
            });
        }

        public void PostMigration()
        {
            Log.Debug("Start post-migration");

            // Reload first so Upgrade works from stored values; Upgrade copies the previous
            // version's settings. Both flags are then cleared and saved in one Save, so the next
            // start sees neither set.
            Settings.Default.Reload();
            Settings.Default.Upgrade();
            Settings.Default.UpgradeRequired = false;
            
            Settings.Default.HasPendingVersionUpdate = false;

            Settings.Default.Save();
            
            Log.Debug("Finished post-migration");
        }

        public WindowsLogicConfiguration CreateConfiguration()
        {
            Log.Debug("Create configuration");
            var secureStorage = new SecureStorage(new CertificateManager("EvsaTix"), new Keychain("EvsaTixSDP:"));
            var actionCenter = new ActionCenter(new AlwaysAcceptShortcutHandler(), ClientType.Default);
            var deviceIdRetriever = new RegistryFirstWmicBackup();

            // With no device ID this logs and throws ApplicationException, so no logic is built.
            deviceIdRetriever.RetrieveDeviceId().MatchNone(() =>
            {
                Log.Error("Device ID not found. Please re-install.");
                throw new ApplicationException("DeviceId doesn't exist!");
            });

            IVersionUpdateLogic versionUpdateLogic;

            // Only a registry value of exactly 1 enables WindowsVersionUpdateLogic; any other
            // value falls back to the null logic.
            if (RegistryManager.ReadRegValueInt(RegistryQueries.RegistryUpdaterIsEnabled, RegistryView.Default) == 1)
            {
                Log.Info("Client running with update service");
                versionUpdateLogic = new WindowsVersionUpdateLogic(_settingsManager, actionCenter, ProgramPaths.TempEvsaTixPath);
            }
            else
            {
                Log.Info("Client running without update service");
                versionUpdateLogic = new NullVersionUpdateLogic();
            }

            var scriptExtensionHandler = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension()
            };

            // The logic reaches the VPN driver through the "evsatixdriver" pipe, with the
            // connection timeout taken from the settings.
            var logicCommunication = new PipeClientFactory(
                commonName: ServiceConstants.VpnPipeName,
                connectionFailureTimeoutMs: _settingsManager.TimeoutSettings.ConnectionTimeout);

            var config = new AppConfiguration(_settingsManager, secureStorage)
            {
                SystemInformationProvider = new SystemInformationProvider(deviceIdRetriever),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(_settingsManager, scriptExtensionHandler),
                PlatformTools = new UserPlatformTools(),
                FIDO2Communication = new FIDO2OverUSBCommunication()
            };

            // The same update logic instance goes into the factory and the returned configuration,
            // so CheckUpdateAvailable queries the object the logic uses.
            var logicFactory = new LogicFactory(config, logicCommunication, actionCenter, versionUpdateLogic, ClientType.Default);

            return new WindowsLogicConfiguration
            {
                VersionUpdateLogic = versionUpdateLogic,
                ActionCenter = actionCenter,
                AppConfiguration = config,
                LogicFactory = logicFactory,
                SecureStorage = secureStorage
            };
        }

        public bool CheckUpdateAvailable(IVersionUpdateLogic versionLogic)
        {
            // Returns false with no pending update; otherwise starts it and returns
            // StartUpdating's result.
            if (!versionLogic.HasPendingVersionUpdate())
            {
                return false;
            }

            return versionLogic.StartUpdating();
        }

        public void Start(WindowsLogicConfiguration windowsConfig)
        {
            // Same mutex name as the proxy host, so the two modes also exclude each other; the
            // mutex is held until RunLogic returns.
            using var mutex = new System.Threading.Mutex(true, "EvsaTix", out var mutexCreated);

            if (!mutexCreated)
            {
                Log.Info("Another instance is already running. Quitting.");
                throw new ApplicationException();
            }

            Log.Debug("ApplicationVersion: " + windowsConfig.AppConfiguration.SystemInformationProvider.GetClientVersion());

            // The config file path is only looked up at debug level, and a ConfigurationException
            // is ignored so this diagnostic never stops startup.
            if (Log.IsDebugEnabled)
            {
                try
                {
                    var configurationFilePath = System.Configuration.ConfigurationManager
                        .OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                    
                    Log.Debug("ConfigurationFile '" + configurationFilePath + "'");
                }
                catch (ConfigurationException)
                {
                    // ignored
                }
            }

            RunLogic(_clientOptions.UiPipeArgs, windowsConfig, _clientOptions.Websocket);
        }

        private static void RunLogic(string pipeArgs, WindowsLogicConfiguration config, bool useWebsocket)
        {
            var uiPipeName = GetUiPipeName(pipeArgs);

            IServiceListenerFactory serviceListenerFactory;

            // Websocket mode replaces the UI pipe with a local listener on port 29000; the pipe
            // name is computed either way but used only by the pipe listener.
            if (!useWebsocket)
            {
                serviceListenerFactory = new PipeServiceListenerFactory(
                    pipeServerName: uiPipeName,
                    quitOnConnectionLost: true,
                    actionCenter: config.ActionCenter,
                    debugName: "pipeServiceListener",
                    useLimitedRpc: false);
            }
            else
            {
                serviceListenerFactory = new LocalServiceListenerFactory(
                    port: 29000,
                    notifyReadyState: true,
                    actionCenter: config.ActionCenter);
            }

            // RunUntilExit blocks; App is disposed when it returns, before Start releases the
            // mutex.
            using (var application = new Shared.Client.App.App(config.LogicFactory, serviceListenerFactory))
            {
                application.RunUntilExit();
            }
        }

        /// <summary>
        /// Null or empty gives "evsatix.ui.global"; "abc" gives "evsatix.ui.abc".
        /// </summary>
        private static string GetUiPipeName(string pipeArgs)
        {
            if (string.IsNullOrEmpty(pipeArgs))
            {
                return string.Format(ServiceConstants.UiPipeServiceNameFormat, "global");
            }
            return string.Format(ServiceConstants.UiPipeServiceNameFormat, pipeArgs);
        }
    }
}
