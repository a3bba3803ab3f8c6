// Replaces the maker's shared library (Shared.Base.Stream): byte streams and the line based
// message channel that carries one JSON message a line.
using System;
using System.IO;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream.Interfaces
{
    public interface ICommunication : IDisposable
    {
        int Read(byte[] buffer, int offset, int length);
        void Write(byte[] data, int offset, int length);
    }

    public delegate void ConnectionOpenDelegate(ICommunication communication);

    public interface ICommunicationServer : IDisposable
    {
        event ConnectionOpenDelegate OnConnectionOpen;
        void Start();
    }

    /// <summary>
    /// ReadMessage returns null once the other side has closed the channel.
    /// </summary>
    public interface ITextMessageCommunication : IDisposable
    {
        string ReadMessage();
        void WriteMessage(string message);
    }

    public interface IClientCommunicationFactory
    {
        ITextMessageCommunication Create();
    }
}

namespace Shared.Base.Stream
{
    public class TextLineStreamToMessageCommunication : ITextMessageCommunication
    {
        private readonly ICommunication _communication;
        private readonly MemoryStream _line = new MemoryStream();
        private readonly byte[] _buffer = new byte[4096];
        private int _start;
        private int _end;

        public TextLineStreamToMessageCommunication(ICommunication communication)
        {
            _communication = communication;
        }

        public string ReadMessage()
        {
            while (true)
            {
                if (_start == _end)
                {
                    _start = 0;
                    try
                    {
                        _end = _communication.Read(_buffer, 0, _buffer.Length);
                    }
                    catch (IOException)
                    {
                        _end = 0;
                    }

                    if (_end <= 0)
                    {
                        return null;
                    }
                }

                var newLine = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
                var stop = newLine < 0 ? _end : newLine;
                _line.Write(_buffer, _start, stop - _start);
                _start = newLine < 0 ? _end : newLine + 1;
                if (newLine >= 0)
                {
                    var message = Encoding.UTF8.GetString(_line.ToArray()).TrimEnd('\r');
                    _line.SetLength(0);
                    return message;
                }
            }
        }

        public void WriteMessage(string message)
        {
            var data = Encoding.UTF8.GetBytes(message + "\n");
            lock (_line)
            {
                _communication.Write(data, 0, data.Length);
            }
        }

        public void Dispose() => _communication.Dispose();
    }
}
