/*
 * Runs the client in proxy mode. It builds a logic configuration around a local proxy device
 * instead of a pipe to the VPN driver, then hosts that logic behind a UI pipe until exit. SetupLog
 * must be called before CreateConfiguration, because it creates the SettingsManager that the
 * configuration and script handler receive. Start holds a named mutex for the whole run. The
 * normal client uses the same name, so only one instance of either mode can run at once. Migration
 * here only upgrades the stored application settings.
 */
using System;
using System.Collections.Generic;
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
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using Windows.Shared.Service;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Proxy;
using Stratus.WindowsClient.Script;
using Shared.FIDO2;
using Shared.Proxy;
using Shared.Utility;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using SecureStorage = Stratus.WindowsClient.SettingsManagement.SecureStorage;
using Settings = Torlavio.Stratus.WindowsClient.Properties.Application;

namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// IWindowsApplication host for proxy mode; its options are read only for logging and the UI
    /// pipe argument.
    /// </summary>
    public class ProxyApplication : IWindowsApplication
    {
        private readonly ProxyOptions _proxyOptions;
        /// <summary>
        /// Null until SetupLog runs; CreateConfiguration passes whatever it holds at that moment.
        /// </summary>
        private SettingsManager _settingsManager;

        public ProxyApplication() : this(new ProxyOptions())
        {
        }

        public ProxyApplication(ProxyOptions proxyOptions)
        {
            _proxyOptions = proxyOptions;
        }

        public bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic)
        {
            // Returns false with no pending update; otherwise returns whatever StartUpdating
            // reports.
            if (!updateLogic.HasPendingVersionUpdate())
            {
                return false;
            }

            return updateLogic.StartUpdating();
        }

        public WindowsLogicConfiguration CreateConfiguration()
        {
            var secureStorage = new SecureStorage(new CertificateManager("EvsaTix"), new Keychain("EvsaTixSDP:"));
            var actionCenter = new ActionCenter(new AlwaysAcceptShortcutHandler(), ClientType.ProxyLogin);

            var deviceIdRetriever = new WmicFirstRegistryBackup();

            // With no device ID this logs and throws ApplicationException, so no logic is built.
            deviceIdRetriever.RetrieveDeviceId().MatchNone(() =>
            {
                Log.Error("Device ID not found. Please re-install.");
                throw new ApplicationException("DeviceId doesn't exist!");
            });

            // Proxy mode uses the null update logic without reading the registry; the same
            // instance goes to the factory and to the returned configuration.
            var versionUpdateLogic = new NullVersionUpdateLogic();

            var scriptExtensionHandler = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension()
            };

            IProxyAutoConfig proxyAutoConfig = new WindowsProxyAutoConfig();

            // The proxy runs on this machine: port 3128 for proxy traffic, 3198 for the proxy
            // auto-config file, with connectionAttempts set to 10.
            var proxyDevice = new ProxyVpnDevice(proxyAutoConfig: proxyAutoConfig,
                server: "localhost",
                proxyPort: 3128,
                pacPort: 3198,
                connectionAttempts: 10);

            var config = new AppConfiguration(_settingsManager, secureStorage)
            {
                SystemInformationProvider = new SystemInformationProvider(deviceIdRetriever),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(_settingsManager, scriptExtensionHandler),
                PlatformTools = new UserPlatformTools(),
                FIDO2Communication = new FIDO2OverUSBCommunication()
            };  

            // LogicFactory.Proxy wires the logic to a ProxyVpnDriver over the proxy device rather
            // than to a pipe client.
            var logicFactory = LogicFactory.Proxy(config, new ProxyVpnDriver(proxyDevice), actionCenter, versionUpdateLogic);

            return new WindowsLogicConfiguration
            {
                VersionUpdateLogic = versionUpdateLogic,
                ActionCenter = actionCenter,
                AppConfiguration = config,
                LogicFactory = logicFactory,
                SecureStorage = secureStorage
            };
        }

        public bool UpgradeRequired()
        {
            return Settings.Default.UpgradeRequired;
        }

        public void PreMigration()
        {
            //No actions needed for proxy
        }

        public void PostMigration()
        {
            // Upgrade copies values from the previous version's settings; clearing the flag and
            // saving stops the next start from migrating again.
            Settings.Default.Upgrade();
            Settings.Default.UpgradeRequired = false;
            Settings.Default.Save();
        }

        public void SetupLog(LogLevel parsedLogLevel)
        {
            _settingsManager = new SettingsManager();

            // Takes whichever of the stored and parsed levels compares lower, so the result never
            // exceeds either input.
            Log.Level = _settingsManager.LogLevel < parsedLogLevel
                ? _settingsManager.LogLevel
                : parsedLogLevel;

            // Each logger stays null when its option disables it; CompositeLogger receives both
            // either way.
            FileLog fileLog = null;
            ConsoleLog consoleLog = null;

            if (!_proxyOptions.NoLogToFile)
            {
                fileLog = new FileLog(ProgramPaths.GetLogsPath(ApplicationConstants.Id), "lite");
            }

            if (_proxyOptions.LogToConsole)
            {
                consoleLog = new ConsoleLog();
            }

            Log.Logger = new CompositeLogger(fileLog, consoleLog);
        }

        public void Start(WindowsLogicConfiguration windowsConfig)
        {
            // initiallyOwned is true, so the creating process owns the mutex. mutexCreated is
            // false when another process already made "EvsaTix". The using declaration keeps it
            // held until RunLogic returns.
            using var mutex = new System.Threading.Mutex(true, "EvsaTix", out var mutexCreated);

            if (!mutexCreated)
            {
                Log.Info("Another instance is already running. Quitting.");
                throw new ApplicationException();
            }

            var applicationVersionMessage = "ApplicationVersion: " + windowsConfig.AppConfiguration.SystemInformationProvider.GetClientVersion();

            Log.Debug(applicationVersionMessage);

            // The config file path is only looked up at debug level, and a ConfigurationException
            // there is ignored so this diagnostic never stops startup.
            if (Log.IsDebugEnabled)
            {
                try
                {
                    var configurationFilePath = System.Configuration.ConfigurationManager
                        .OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;

                    Log.Debug("ConfigurationFile '" + configurationFilePath + "'");
                }
                catch (System.Configuration.ConfigurationException)
                {
                    // ignored
                }
            }

            RunLogic(_proxyOptions.UiPipeArgs, windowsConfig);
        }

        private static void RunLogic(string pipeArgs, WindowsLogicConfiguration config)
        {
            var uiPipeName = GetUiPipeName(pipeArgs);

            // The listener is set to quit when the UI connection is lost.
            var serviceListenerFactories = new PipeServiceListenerFactory(
                pipeServerName: uiPipeName,
                quitOnConnectionLost: true, 
                actionCenter: config.ActionCenter, 
                debugName: "pipeServiceListener", 
                useLimitedRpc: false);

            // RunUntilExit blocks; App is disposed when it returns, before Start releases the
            // mutex.
            using (var application = new Shared.Client.App.App(config.LogicFactory, serviceListenerFactories))
            {
                application.RunUntilExit();
            }
        }

        /// <summary>
        /// With no pipe argument, the shared "global" pipe name is used. For example, "abc" gives
        /// "evsatix.ui.abc".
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
