/*
 * Keeps the Session registry in step with Windows logon and logoff events and tells the
 * UserLoginContextHandler which users appeared or went away. OnSessionChange picks SessionLogon or
 * SessionLogoff from the change reason. It then always passes the event to the base class. Any
 * other reason is only logged.
 */
using ServiceProcess = System.ServiceProcess;
using Shared.Service.Interfaces;
using Shared.Debug;
using Shared.Client;
using Windows.Shared;
using Windows.Shared.Service;
using Stratus.WindowsClient.Plap.Login;
using Windows.Shared.UserSessionInfo;

namespace Stratus.WindowsClient.Plap
{
    public class PlapWindowsService : WindowsService
    {
        private readonly UserLoginContextHandler _userLoginContextHandler;

        public PlapWindowsService(
            ISystemService systemService,
            UserLoginContextHandler userLoginContextHandler
        ) : base(systemService) {

            _userLoginContextHandler = userLoginContextHandler;
        }

        protected override void OnSessionChange(ServiceProcess.SessionChangeDescription changeDescription) {
            Log.Debug($"On Session change {changeDescription.SessionId}");

            if (changeDescription.Reason == ServiceProcess.SessionChangeReason.SessionLogon) {
                SessionLogon(changeDescription.SessionId);
            }
            else if (changeDescription.Reason == ServiceProcess.SessionChangeReason.SessionLogoff) {
                SessionLogoff(changeDescription.SessionId);
            }

            // This runs after the logon/logoff handling and for every reason, so base-class
            // session handling still sees each event.
            base.OnSessionChange(changeDescription);
        }

        private void SessionLogon(int sessionId) {
            var windowsUser = Session.Get(sessionId);

            // A session id that is already registered is not added again, so a repeated logon
            // event for the same id never notifies the handler a second time.
            if (windowsUser != null)
            {
                Log.Debug($"User with sessionId '{sessionId}' already exists as '{windowsUser.Name}'");
                return;
            }

            // Add can yield null; then the handler is not notified and only a warning is logged.
            windowsUser = Session.Add(sessionId);

            if (windowsUser != null)
            {
                Log.Info($"New user '{windowsUser.Name}' found with sessionId '{sessionId}'");
                _userLoginContextHandler.NewSessionUser(windowsUser);
            }
            else
            {
                Log.Warn($"Failed to add '{sessionId}'");
            }
        }

        private void SessionLogoff(int sessionId) {
            var windowsUser = Session.Get(sessionId);
            // Remove runs even when Get found nothing, so the entry is cleared either way. The
            // handler receives the user object read before removal.
            Session.Remove(sessionId);

            if (windowsUser == null) {
                Log.Warn($"User with sessionId '{sessionId}' doesn't exist but was removed");
                return;
            }

            Log.Info($"Removing user '{windowsUser.Name}' with sessionId '{sessionId}'");
            _userLoginContextHandler.RemovedSessionUser(windowsUser);
        }
    }
}
