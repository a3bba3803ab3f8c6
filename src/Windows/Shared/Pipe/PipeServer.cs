/*
 * Serves one named pipe instance to one client at a time on a long-running worker thread that
 * Start creates. The worker waits for a client and, when an allowed user is set, checks by
 * impersonation that the client runs as that user. It then hands a PipeCommunication to
 * OnConnectionOpen subscribers on the worker thread. While that client stays connected the loop
 * polls once a second, and once the pipe is disconnected it waits for the next client. Dispose
 * cancels the loop, disposes the pipe and waits for the worker, so Start must run before Dispose.
 */
using System;
using System.Security;
using System.Security.Principal;
using System.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Windows.Shared.Pipe
{
    internal class PipeServer : ICommunicationServer
    {
        /// <summary>
        /// Milliseconds that CheckIfValidUser waits for the impersonated identity before treating
        /// the client as unknown.
        /// </summary>
        private const int CheckUserTimeout = 5000;
        private readonly string _debugName;
        private readonly string _allowedUser;
        private readonly System.IO.Pipes.NamedPipeServerStream _pipeServer;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private LongThreadHandle _workerTask;

        public event ConnectionOpenDelegate OnConnectionOpen;

        public PipeServer(System.IO.Pipes.NamedPipeServerStream serverStream, string debugName,
            string allowedUser = null)
        {
            Log.Debug("Creating pipe server");

            _debugName = debugName;
            _allowedUser = allowedUser;
            _pipeServer = serverStream;
        }

        public void Dispose()
        {
            Log.Debug($"Disposing PipeServer '{_debugName}' ending");

            // Cancelling first means the loop stops when it next checks the token, instead of
            // waiting for another client.
            _cancellationTokenSource.Cancel();
            _pipeServer.Dispose();
            Log.Debug("Waiting for task to end");
            _workerTask.Wait();
            Log.Debug("Task ended");
        }

        public void Start()
        {
            Log.Info($"Starting PipeServer '{_debugName}'");

            _workerTask = LongThread.Run(() =>
            {
                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    // The previous client is still attached. The pipe serves only one client, so
                    // the loop polls until PipeServerCommunication.Dispose disconnects it.
                    if (_pipeServer.IsConnected)
                    {
                        Log.Trace($"PipeServer '{_debugName}' is connected, will try again in 1sec");
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        try
                        {
                            Log.Trace($"Wait for new connection in '{_debugName}'");

                            _pipeServer.WaitForConnection();

                            Log.Debug($"Got connection in '{_debugName}'");

                            if (!CheckIfValidUser(_allowedUser, out var firstReadByte))
                            {
                                if (_pipeServer.IsConnected)
                                {
                                    _pipeServer?.Disconnect();
                                }

                                // A rejected user is logged below and the loop waits for the next
                                // client; any other exception ends the loop.
                                throw new SecurityException("User not allowed to connect to pipe");
                            }

                            // The byte read during the user check is passed on, so the stream
                            // consumer still receives it.
                            PipeCommunication communication =
                                new PipeCommunication(new PipeServerCommunication(_pipeServer),
                                    _debugName, firstReadByte);

                            OnConnectionOpen?.Invoke(communication);
                        }
                        catch (SecurityException error)
                        {
                            Log.Warn($"Pipe client rejected in '{_debugName}'. Error: '{error.Message}'");
                        }
                        catch (Exception error)
                        {
                            Log.Warn($"Pipe error occurred in '{_debugName}'. Error: {error.GetType().Name} - '{error.Message}'");
                            break;
                        }
                    }
                }

                Log.Debug($"PipeServer '{_debugName}' ending");
            }, _debugName + " PipeServerWorker");
        }

        /// <summary>
        /// With no allowed user this returns true and reads nothing. Otherwise it reads one byte,
        /// because Windows lets a server impersonate a pipe client only after reading from it. It
        /// then runs WindowsIdentity.GetCurrent as the client and compares the names
        /// case-insensitively.
        /// </summary>
        private bool CheckIfValidUser(string allowedUser, out byte? firstReadByte)
        {
            if (allowedUser == null)
            {
                firstReadByte = null;
                return true;
            }

            firstReadByte = (byte)_pipeServer.ReadByte();
            WindowsIdentity identity = null;
            AutoResetEvent resetEvent = new AutoResetEvent(false);
            _pipeServer.RunAsClient(() =>
            {
                identity = WindowsIdentity.GetCurrent();
                resetEvent.Set();
            });
            // If the callback does not finish within the timeout, identity stays null and the
            // comparison below returns false.
            resetEvent.WaitOne(CheckUserTimeout);

            return string.Equals(allowedUser, identity?.Name, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
