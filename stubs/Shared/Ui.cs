// Replaces the maker's shared library (Shared.Client: tokens, resources, configuration and the UI
// types): the action center that the client logic and its consumers share.
using System;
using System.Collections.Generic;
using System.Threading;
using Shared.Client.App.Interfaces;
using Shared.Client.Config;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Tokens
{
    public class Credentials
    {
        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }
        public string Password { get; }

        public override string ToString() => $"Credentials(username '{Username}')";
    }
}

namespace Shared.Client.Resources
{
    public static class DisplayMessages
    {
        public const string DefaultOnBoardingOtpPushMessage = "Approve the sign-in request on your device.";
        public const string ClientUpdateStartError = "The client update could not be started.";
        public const string ClientUpdateServiceError = "The update service could not be reached.";
    }
}

namespace Shared.Client.Config
{
    public enum ClientType
    {
        Default,
        ProxyLogin
    }
}

namespace Shared.Client.Logic.Components.Ui.Types
{
    public enum ConnectionStatus
    {
        Disconnected,
        ConnectedHalf,
        ConnectedHalfUdp,
        ConnectedFull
    }

    public static class ConnectionStatusExtensions
    {
        public static bool IsLoggedIn(this ConnectionStatus status) => status != ConnectionStatus.Disconnected;

        public static bool IsDisconnected(this ConnectionStatus status) => status == ConnectionStatus.Disconnected;
    }

    public class ErrorMessage
    {
        public ErrorMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public static bool HasError(ErrorMessage message) => !string.IsNullOrEmpty(message?.Message);
    }
}

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// An action the logic waits on: a consumer answers it or cancels it.
    /// </summary>
    public interface ILoginAction
    {
        bool Authenticating { get; }
        List<ErrorMessage> GetErrorMessages();
        void SubmitWithLinks(bool rememberCredentials, bool followLinks);
        void PlapResponse(IConfiguratorManager configuratorManager);
        void Cancel();
    }

    /// <summary>
    /// The sign-in action: it waits for credentials.
    /// </summary>
    public interface IAuthenticationsAction : ILoginAction
    {
    }

    public interface IActionCenterConsumer
    {
        ConnectionStatus ConnectionStatus { get; }
        List<string> Errors { get; }
        void RequestExit();
    }

    public interface IActionCenterProvider
    {
        void ShowError(ErrorMessage error);
    }
}

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Stand-in: shortcuts are not handled here.
    /// </summary>
    public class AlwaysAcceptShortcutHandler
    {
    }

    /// <summary>
    /// Holds the connection status, the errors shown and the one action pending for a consumer.
    /// </summary>
    public class ActionCenter : IActionCenterConsumer, IActionCenterProvider
    {
        private readonly List<string> _errors = new List<string>();
        private readonly ManualResetEventSlim _exitRequested = new ManualResetEventSlim();
        private ILoginAction _pendingAction;

        public ActionCenter(AlwaysAcceptShortcutHandler shortcutHandler, ClientType clientType)
        {
        }

        public event Action OnPendingConsumerActionsUpdated;

        public ConnectionStatus ConnectionStatus { get; internal set; } = ConnectionStatus.Disconnected;
        public SetupLogic SetupLogic { get; internal set; }

        public List<string> Errors
        {
            get { lock (_errors) return new List<string>(_errors); }
        }

        public List<ILoginAction> GetPendingConsumerActions()
        {
            var action = _pendingAction;
            return action == null ? new List<ILoginAction>() : new List<ILoginAction> { action };
        }

        public void CleanState()
        {
            _pendingAction = null;
            lock (_errors) _errors.Clear();
        }

        /// <summary>
        /// Disconnects, then offers a fresh sign-in action once the setup was retrieved again.
        /// </summary>
        public void Logout(string reason, bool force)
        {
            Log.Info($"Logout requested '{reason}', force '{force}'");
            ConnectionStatus = ConnectionStatus.Disconnected;
            CleanState();
            SetupLogic?.RetrieveSetup(e => ShowError(new ErrorMessage(e.Message)));
        }

        public void ShowError(ErrorMessage error)
        {
            Log.Warn($"Error shown: {error.Message}");
            lock (_errors) _errors.Add(error.Message);
        }

        public void RequestExit() => _exitRequested.Set();

        public void WaitForExit() => _exitRequested.Wait();

        internal void SetPendingAction(ILoginAction action)
        {
            _pendingAction = action;
            OnPendingConsumerActionsUpdated?.Invoke();
        }

        internal void RemovePendingAction(ILoginAction action)
        {
            if (Interlocked.CompareExchange(ref _pendingAction, null, action) == action)
            {
                OnPendingConsumerActionsUpdated?.Invoke();
            }
        }
    }
}
