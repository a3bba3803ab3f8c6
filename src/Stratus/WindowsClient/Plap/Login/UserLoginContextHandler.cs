/*
 * Tracks two separate things for the sign-in service. The first is the Windows user most recently
 * reported as signed in through PLAP. The second is one login context per session user, keyed by
 * the user string built from name and domain. Session events create, run and dispose these
 * contexts.
 */
using System.Collections.Concurrent;
using Shared.Debug;
using Stratus.WindowsClient.Plap.Login.Interfaces;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Windows.Shared.UserSessionInfo;

namespace Stratus.WindowsClient.Plap.Login
{
    /// <summary>
    /// Runs a login context for each Windows session user, and remembers the user that signed in
    /// through PLAP last.
    /// </summary>
    public class UserLoginContextHandler : IPlapSessionConsumer
    {
        private readonly IUserLoginContextFactory _userLoginContextFactory;
        private readonly ConcurrentDictionary<string, UserLoginContext> _contexts = new ConcurrentDictionary<string, UserLoginContext>();
        private string _username;
        private string _domain;

        public UserLoginContextHandler(IUserLoginContextFactory userLoginContextFactory)
        {
            _userLoginContextFactory = userLoginContextFactory;
        }

        /// <summary>
        /// Null until LoggedInPlapUser is called, and null again after LoggedOutPlapUser.
        /// </summary>
        public string PlapUser => _username == null ? null : WindowsUser.CreateUserString(_username, _domain);

        /// <summary>
        /// True while any session user has a context, not only the PLAP user.
        /// </summary>
        public bool UserPlapSessionIsActive => !_contexts.IsEmpty;

        public void LoggedInPlapUser(string username, string domain)
        {
            _username = username;
            _domain = domain;
        }

        public void LoggedOutPlapUser()
        {
            _username = null;
            _domain = null;
        }

        public void NewSessionUser(WindowsUser user)
        {
            var context = _userLoginContextFactory.Create(user);
            // Storing under a key that already exists replaces that entry.
            _contexts[WindowsUser.CreateUserString(user.Name, user.Domain)] = context;
            // Run is not awaited; its result is logged once the task completes.
            context.Run().ContinueWith(run => Log.Info($"Login context of '{user.Name}' started: {run.Result}"));
        }

        public void RemovedSessionUser(WindowsUser user)
        {
            // A user without a context is ignored.
            if (_contexts.TryRemove(WindowsUser.CreateUserString(user.Name, user.Domain), out var context))
            {
                context.Dispose();
            }
        }
    }
}
