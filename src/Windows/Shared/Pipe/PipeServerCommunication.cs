/*
 * Adapts a connected NamedPipeServerStream to IPipeStream for one client session. Read and Write
 * turn InvalidOperationException, and a zero-byte read, into IOException, so callers see one
 * failure type. Impersonate runs a scope as the client, and Dispose disconnects the client without
 * closing the pipe, which lets PipeServer's loop accept the next client.
 */
using System.IO;
using System.IO.Pipes;
using Shared.Debug;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    internal class PipeServerCommunication : IPipeStream
    {
        private readonly NamedPipeServerStream _serverStream;

        public PipeServerCommunication(NamedPipeServerStream serverStream)
        {
            _serverStream = serverStream;
        }

        public void Dispose()
        {
            try
            {
                // A client that closed its end leaves the pipe broken, which reads as not
                // connected; it still has to be disconnected before the next client can connect.
                _serverStream.Disconnect();
            }
            catch (System.InvalidOperationException error)
            {
                Log.Warn($"Disconnecting failed '{error.Message}'");
            }
        }

        public void Write(byte[] data, int offset, int length)
        {
            try
            {
                _serverStream.Write(data, offset, length);
            }
            catch (System.InvalidOperationException)
            {
                throw new IOException("Connection failed.");
            }
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            try
            {
                int bytesRead = _serverStream.Read(buffer, offset, length);
                // A zero-byte read means the client closed its end. Reporting it as an IOException
                // keeps callers from looping on empty reads.
                if (bytesRead == 0)
                {
                    throw new IOException("Connection failed.");
                }

                return bytesRead;
            }
            catch (System.InvalidOperationException)
            {
                throw new IOException("Connection failed.");
            }
        }

        public void Impersonate(ImpersonateScope scope)
        {
            Log.Debug("Running impersonation on client stream");
            // RunAsClient runs the scope under the client's identity and returns after it.
            _serverStream.RunAsClient(scope.Invoke);
        }
    }
}
