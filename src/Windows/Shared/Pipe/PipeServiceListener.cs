/*
 * Listens on a named pipe open to interactive users and turns each accepted connection into a live
 * app. The raw byte stream is wrapped as line-based messages and passed to LiveAppHandler. The
 * pipe server is created unstarted, so Start must be called, and Dispose shuts the pipe server
 * down before the LiveAppHandler.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Service;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    public class PipeServiceListener : IServiceListener, IPipeStreamTransceiver
    {
        private readonly ICommunicationServer _pipeServer;
        private readonly LiveAppHandler _liveAppHandler;

        public event PipeStreamOpenDelegate OnPipeStreamOpen;

        public PipeServiceListener(IActionCenterConsumer actionCenter,
            string pipeServerName, bool quitOnConnectionLost,
            string debugName, bool useLimitedRpc, string allowedUser = null)
        {
            _liveAppHandler = new LiveAppHandler(actionCenter, quitOnConnectionLost, useLimitedRpc);
            _pipeServer = 
                new PipeServerFactory(pipeServerName, PipeServerFactory.UserAccessRule, debugName, allowedUser)
                    .Create(false);
            _pipeServer.OnConnectionOpen += Listener_OnConnectionOpen;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void Dispose(bool killConnections)
        {
            _pipeServer.Dispose();
            _liveAppHandler.Dispose(killConnections);
        }

        public void Start()
        {
            _pipeServer.Start();
        }

        private void Listener_OnConnectionOpen(ICommunication octetCommunication)
        {
            TextLineStreamToMessageCommunication communication =
                new TextLineStreamToMessageCommunication(octetCommunication);
           
            var liveApp = _liveAppHandler.CreateLiveApp(communication);
            // When no live app is created, the connection is disposed. This disconnects the client
            // so the pipe server can accept the next one.
            if (liveApp == null)
            {
                octetCommunication.Dispose();
                return;
            }

            // OnPipeStreamOpen fires only for pipe-backed connections, and only after their live
            // app exists.
            if (octetCommunication is PipeCommunication pipeCommunication)
            {
                OnPipeStreamOpen?.Invoke(pipeCommunication);
            }
        }
    }
}
