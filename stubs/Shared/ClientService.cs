// Replaces the maker's shared library (Shared.Client.Service): service listeners, and the local
// WebSocket listener on 127.0.0.1 that serves the UI sessions.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.Service
{
    public interface IServiceListener : IDisposable
    {
        void Start();
    }

    public interface IServiceListenerFactory
    {
        IServiceListener CreateServiceListener();
    }

    /// <summary>
    /// With notifyReadyState each new UI session first gets a "ready_state" notification with the
    /// connection status.
    /// </summary>
    public class LocalServiceListenerFactory : IServiceListenerFactory
    {
        private readonly int _port;
        private readonly bool _notifyReadyState;
        private readonly ActionCenter _actionCenter;

        public LocalServiceListenerFactory(int port, bool notifyReadyState, ActionCenter actionCenter)
        {
            _port = port;
            _notifyReadyState = notifyReadyState;
            _actionCenter = actionCenter;
        }

        public IServiceListener CreateServiceListener() => new WebSocketServiceListener(_port, _notifyReadyState, _actionCenter);

        private class WebSocketServiceListener : IServiceListener
        {
            private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
            private readonly TcpListener _listener;
            private readonly bool _notifyReadyState;
            private readonly ActionCenter _actionCenter;
            private readonly LiveAppHandler _liveAppHandler;

            public WebSocketServiceListener(int port, bool notifyReadyState, ActionCenter actionCenter)
            {
                _listener = new TcpListener(IPAddress.Loopback, port);
                _notifyReadyState = notifyReadyState;
                _actionCenter = actionCenter;
                _liveAppHandler = new LiveAppHandler(actionCenter, true, false);
            }

            public void Start()
            {
                _listener.Start();
                Log.Info($"WebSocket listener on {_listener.LocalEndpoint}");
                LongThread.Run(AcceptLoop, "websocket listener");
            }

            public void Dispose()
            {
                _listener.Stop();
                _liveAppHandler.Dispose(true);
            }

            private void AcceptLoop()
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = _listener.AcceptTcpClient();
                    }
                    catch (SocketException)
                    {
                        return;
                    }

                    try
                    {
                        var liveApp = _liveAppHandler.CreateLiveApp(new WebSocketCommunication(Upgrade(client.GetStream())));
                        if (_notifyReadyState)
                        {
                            liveApp?.Notify("ready_state", new { status = _actionCenter.ConnectionStatus.ToString() });
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"WebSocket connection refused: {e.Message}");
                        client.Dispose();
                    }
                }
            }

            /// <summary>
            /// Answers the HTTP upgrade request (RFC 6455) and wraps the stream as a server socket.
            /// </summary>
            private static WebSocket Upgrade(Stream stream)
            {
                var request = new StringBuilder();
                while (!request.ToString().EndsWith("\r\n\r\n"))
                {
                    var next = stream.ReadByte();
                    if (next < 0) throw new IOException("Connection closed during handshake");
                    request.Append((char)next);
                }

                var key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase);
                if (!key.Success) throw new IOException("Not a WebSocket request");

                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key.Groups[1].Value + AcceptGuid)));
                var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                    $"Connection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
                stream.Write(response, 0, response.Length);
                return WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
            }
        }

        private class WebSocketCommunication : ITextMessageCommunication
        {
            private readonly WebSocket _socket;

            public WebSocketCommunication(WebSocket socket)
            {
                _socket = socket;
            }

            public string ReadMessage()
            {
                var buffer = new byte[4096];
                var message = new MemoryStream();
                try
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), default).GetAwaiter().GetResult();
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default).GetAwaiter().GetResult();
                            return null;
                        }
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                }
                catch (WebSocketException)
                {
                    return null;
                }

                return Encoding.UTF8.GetString(message.ToArray());
            }

            public void WriteMessage(string message)
            {
                lock (_socket)
                {
                    _socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, default).GetAwaiter().GetResult();
                }
            }

            public void Dispose() => _socket.Dispose();
        }
    }
}
