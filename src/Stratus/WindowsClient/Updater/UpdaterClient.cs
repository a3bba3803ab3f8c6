/*
 * Sends an "update" request carrying an installer path to a local updater service as JSON-RPC over
 * a named pipe; Start must open the connection before TryUpdate is called, and Dispose tears it
 * down.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc;
using Windows.Shared.Pipe;

namespace Stratus.WindowsClient.Updater {
    public class UpdaterClient : IDisposable {
        private const int ConnectionTimeout = 3;

        private readonly PipeClientFactory _pipeClientFactory;
        private JsonRpcWorker _jsonRpcWorker;

        public UpdaterClient() {
            _pipeClientFactory = new PipeClientFactory("evsatix.updater.service", ConnectionTimeout);
        }

        public void Dispose()
        {
            _jsonRpcWorker?.Dispose();
        }

        public void Start()
        {
            ITextMessageCommunication communication = _pipeClientFactory.Create();
            _jsonRpcWorker = new JsonRpcWorker(new NullJsonRpcService(), communication,
                "updater.client.jsonrpc", true);
            _jsonRpcWorker.Start();
        }

        public bool TryUpdate(string path) {
            // Blocks until the service replies and returns its boolean answer; before Start the
            // worker is null and this throws.
            return _jsonRpcWorker.RequestWithObjectTask<bool>("update", path).Result;
        }
    }
}
