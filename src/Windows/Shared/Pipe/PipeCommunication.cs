/*
 * Adapts a server pipe stream to ICommunication. Any byte read before the connection was wrapped
 * is handed back first; after that, reads and writes go to the stream.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// A connection of the pipe server. The byte that the user check read first is given back by
    /// the first Read.
    /// </summary>
    public class PipeCommunication : ICommunication
    {
        private readonly IPipeStream _pipeStream;
        private readonly string _debugName;
        private byte? _firstReadByte;

        public PipeCommunication(IPipeStream pipeStream, string debugName, byte? firstReadByte)
        {
            _pipeStream = pipeStream;
            _debugName = debugName;
            _firstReadByte = firstReadByte;
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            // Example: with a pending byte, Read(buffer, 0, 10) stores it at buffer[0] and returns
            // 1, and the next Read goes to the stream. A read of length zero leaves the byte
            // pending.
            if (_firstReadByte.HasValue && length > 0)
            {
                buffer[offset] = _firstReadByte.Value;
                _firstReadByte = null;
                return 1;
            }

            return _pipeStream.Read(buffer, offset, length);
        }

        public void Write(byte[] data, int offset, int length)
        {
            _pipeStream.Write(data, offset, length);
        }

        public void Dispose()
        {
            Log.Debug($"Closing connection of '{_debugName}'");
            _pipeStream.Dispose();
        }
    }
}
