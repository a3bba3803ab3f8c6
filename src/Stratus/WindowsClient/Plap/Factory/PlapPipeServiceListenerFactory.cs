using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;

namespace Stratus.WindowsClient.Plap.Factory
{
    /// <summary>
    /// Creates the listener of a user's PLAP UI: the limited RPC on evsatix.plap.ui, for that user
    /// only, staying up when the UI disconnects.
    /// </summary>
    public class PlapPipeServiceListenerFactory
    {
        private readonly ActionCenter _actionCenter;

        public PlapPipeServiceListenerFactory(ActionCenter actionCenter)
        {
            _actionCenter = actionCenter;
        }

        public IServiceListener CreateServiceListener(string userId)
        {
            return new PipeServiceListener(_actionCenter, ServiceConstants.UiPlapPipeServiceName,
                quitOnConnectionLost: false, debugName: "plapUiListener", useLimitedRpc: true, allowedUser: userId);
        }
    }
}
