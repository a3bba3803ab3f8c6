/*
 * Opens a client connection to a named pipe on the local machine and wraps it as a line based text
 * message channel. Each Create call opens a new connection, and disposing the inner communication
 * disposes the pipe stream.
 */
using System.IO.Pipes;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Connects to a local named pipe as a line based message channel.
    /// </summary>
    public class PipeClientFactory : IClientCommunicationFactory
    {
        private readonly string _commonName;
        private readonly int _connectionFailureTimeoutMs;

        public PipeClientFactory(string commonName, int connectionFailureTimeoutMs)
        {
            _commonName = commonName;
            _connectionFailureTimeoutMs = connectionFailureTimeoutMs;
        }

        /// <summary>
        /// Throws a TimeoutException when the pipe cannot be connected in time.
        /// </summary>
        public ITextMessageCommunication Create()
        {
            var stream = new NamedPipeClientStream(".", _commonName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Connect waits at most the given milliseconds for the server and then throws
            // TimeoutException; the service passes 5000 ms from TimeoutSettings.
            stream.Connect(_connectionFailureTimeoutMs);
            return new TextLineStreamToMessageCommunication(new ClientCommunication(stream));
        }

        /// <summary>
        /// Adapts the pipe stream to ICommunication by passing reads, writes and disposal straight
        /// through.
        /// </summary>
        private class ClientCommunication : ICommunication
        {
            private readonly NamedPipeClientStream _stream;

            public ClientCommunication(NamedPipeClientStream stream)
            {
                _stream = stream;
            }

            public int Read(byte[] buffer, int offset, int length) => _stream.Read(buffer, offset, length);

            public void Write(byte[] data, int offset, int length) => _stream.Write(data, offset, length);

            public void Dispose() => _stream.Dispose();
        }
    }
}
