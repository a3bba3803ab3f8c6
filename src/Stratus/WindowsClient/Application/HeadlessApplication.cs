using System.ServiceProcess;
using Shared.Client.App;
using Shared.Client.Logic.Components.AutoUpdate;
using Stratus.WindowsClient.Updater;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using Windows.Shared.Service;

namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// Startup variant for the headless service: the client logic runs as a Windows service and
    /// serves its UI on the headless service pipe.
    /// </summary>
    public class HeadlessApplication : ServiceApplication
    {
        public HeadlessApplication() : base("headless")
        {
        }

        protected override IVersionUpdateLogic CreateVersionUpdateLogic()
        {
            return new WindowsHeadlessVersionUpdateLogic();
        }

        public override void Start(WindowsLogicConfiguration windowsConfig)
        {
            var listenerFactory = new PipeServiceListenerFactory(
                pipeServerName: ServiceConstants.PipeServiceName,
                quitOnConnectionLost: false,
                actionCenter: windowsConfig.ActionCenter,
                debugName: "headlessServiceListener",
                useLimitedRpc: false);

            using var application = new App(windowsConfig.LogicFactory, listenerFactory);
            ServiceBase.Run(new WindowsService(application));
        }
    }
}
