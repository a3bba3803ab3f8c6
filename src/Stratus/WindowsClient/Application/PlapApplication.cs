/*
 * Runs the client as the Windows sign-in service. After the base class has set up logging and
 * configuration, Start installs the reboot hook. It then wires a login handler, a per-session
 * login context handler and a JSON-RPC service onto the PLAP pipe, and runs them as a Windows
 * service until the service stops. The one UserLoginContextHandler instance goes to both the RPC
 * service and the Windows service object.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Shared.Client.App;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.ServiceHandler;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.Plap.RpcService;
using Stratus.WindowsClient.Updater;
using Windows.Shared.Logs;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;

namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// Startup variant for the Windows sign-in (PLAP) service: it serves the sign-in screen on
    /// the PLAP pipe and starts a login context for each Windows session.
    /// </summary>
    public class PlapApplication : ServiceApplication
    {
        public PlapApplication() : base("plap")
        {
        }

        /// <summary>
        /// A PLAP log level in the registry overrides the stored and command-line levels.
        /// </summary>
        public override void SetupLog(LogLevel parsedLogLevel)
        {
            // The base call runs first so that the SettingsManager exists and the stored level is
            // applied. The registry value, when present, then replaces that level.
            base.SetupLog(parsedLogLevel);

            if (LogUtil.ReadPlapLogLevelRegistry(out var logLevelRegistry))
            {
                Log.Level = logLevelRegistry;
            }
        }

        protected override IVersionUpdateLogic CreateVersionUpdateLogic()
        {
            return new WindowsPlapVersionUpdateLogic();
        }

        public override void Start(WindowsLogicConfiguration windowsConfig)
        {
            InstallOnReboot.Install();

            var loginHandler = new PlapLoginHandler(windowsConfig.ActionCenter, windowsConfig.ConfiguratorManager);
            // Besides the PLAP UI listener factory, the context factory gets the client executable
            // in the application folder and the path of the running process.
            var contextFactory = new UserLoginContextFactory(new PlapPipeServiceListenerFactory(windowsConfig.ActionCenter),
                Path.Combine(AppContext.BaseDirectory, ApplicationConstants.Executable + ".exe"), Environment.ProcessPath);
            var contextHandler = new UserLoginContextHandler(contextFactory);
            var rpcService = new PlapJsonRpcService(loginHandler, new ConfigureParser(SettingsManager), contextHandler);
            var listenerFactory = new JsonRpcServiceListenerFactory(rpcService,
                new PipeServerFactory(ServiceConstants.PlapPipeServiceName, PipeServerFactory.AdminAccessRule, "plapService"));

            using var application = new App(windowsConfig.LogicFactory, listenerFactory);
            ServiceBase.Run(new PlapWindowsService(application, contextHandler));
            // ServiceBase.Run blocks until the service stops. The login handler is therefore
            // disposed only then, and the App after it, when the method's using scope ends.
            loginHandler.Dispose();
        }
    }
}
