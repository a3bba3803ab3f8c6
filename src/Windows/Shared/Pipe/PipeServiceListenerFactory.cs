/*
 * Holds the settings for pipe listeners and builds a new PipeServiceListener from them on each
 * CreateServiceListener call.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;

namespace Windows.Shared.Pipe
{
    public class PipeServiceListenerFactory : IServiceListenerFactory
    {
        private readonly string _pipeServerName;
        private readonly bool _quitOnConnectionLost;
        private readonly ActionCenter _actionCenter;
        private readonly string _debugName;
        private readonly bool _useLimitedRpc;

        public PipeServiceListenerFactory(string pipeServerName, bool quitOnConnectionLost,
            ActionCenter actionCenter, string debugName = "pipeServiceListener", bool useLimitedRpc = false)
        {
            _pipeServerName = pipeServerName;
            _quitOnConnectionLost = quitOnConnectionLost;
            _actionCenter = actionCenter;
            _debugName = debugName;
            _useLimitedRpc = useLimitedRpc;
        }

        public IServiceListener CreateServiceListener()
        {
            // No allowed user is passed, so listeners made here skip the impersonation check and
            // accept any client that the interactive-user access rule lets open the pipe.
            return new PipeServiceListener(_actionCenter, _pipeServerName, _quitOnConnectionLost, _debugName, _useLimitedRpc);
        }
    }
}
