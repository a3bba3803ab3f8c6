/*
 * Exposes the PLAP login flow over JSON-RPC, with calls to check configuration, initialize, log in
 * or out, onboard with a pin, and poll status and LDAP reachability. Most calls are forwarded to
 * PlapLoginHandler, while IPlapSessionConsumer tracks whether a PLAP user session is active and
 * who logged in. request_login stores its domain in _domain and request_initialize clears it.
 * check_ldap_connection uses whatever domain is stored at that moment, so before any login it
 * queries with null. The LDAP check runs on a background task that callers poll.
 */
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Client;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Shared.Service.Configurator.ServiceHandler;
using Shared.Debug;
using Windows.Shared.Ldap;
using System.Threading.Tasks;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using System.Collections.Generic;
using Shared.Client.Tokens;
using Shared.Service.Configurator.Contracts.Responses;
using Shared.Service.Interfaces;

namespace Stratus.WindowsClient.Plap.RpcService
{
    class PlapJsonRpcService : ConfiguratorJsonRpcService
    {
        private readonly PlapLoginHandler _plapLoginHandler;
        private readonly ConfigureParser _configureParser;
        private readonly IPlapSessionConsumer _plapSessionConsumer;

        /// <summary>
        /// Holds the running or last finished LDAP check across calls, so repeated polls reuse one
        /// task instead of starting a new one each time.
        /// </summary>
        private Task<bool> _checkLdapTask;
        private string _domain;

        public PlapJsonRpcService(PlapLoginHandler plapLoginHandler, ConfigureParser configureParser, IPlapSessionConsumer plapSessionConsumer)
            : base(configureParser, plapLoginHandler)
        {
            _plapLoginHandler = plapLoginHandler;
            _configureParser = configureParser;
            _plapSessionConsumer = plapSessionConsumer;
            IgnoreAuthenticationParameters = true;
        }

        public GenericContract check_config()
        {
            Log.Info("Received request to check config");
            
            // Both the controller URL and the provider must report Configured; if either does not,
            // Success is false.
            var isConfigured = _configureParser.GetControllerUrlResponse().Configured &&
                               _configureParser.GetProviderResponse().Configured;

            return new GenericContract { Success = isConfigured };
        }

        public StatusContract request_initialize(string username, string domain)
        {
            Log.Info("Received request to initialize");
            _domain = null; // Clear cached domain

            var status =_plapLoginHandler.Initialize(username, domain, _plapSessionConsumer.PlapUser, _plapSessionConsumer.UserPlapSessionIsActive);

            return new StatusContract {Status = status.ToString()};
        }

        public StatusContract check_initialize(string username, string domain)
        {
            Log.Info("Received request to check if service is initialized");
            return new StatusContract { Status = _plapLoginHandler.IsInitialized().ToString() };
        }

        public GenericContract request_login(string username, string domain, string password)
        {
            Log.Info("Recieved login request for '" + username + "'");
            var contract = new GenericContract { Success = false };
            _domain = domain; // Cache domain for LDAP check

            // The domain is cached before this check, so even a skipped login changes which domain
            // the next LDAP check uses.
            if (_plapSessionConsumer.UserPlapSessionIsActive)
            {
                /*
                 * Skip action if PLAP is already running
                 * Warning: Users with Controlled clients might already be connected to EvsaTix!
                 */
                Log.Info("User is already logged in, skipping action");
                return contract;
            }

            // The consumer records the user before the credentials are checked, so it keeps this
            // user even when Login returns false.
            _plapSessionConsumer.LoggedInPlapUser(username, domain);
            contract.Success = _plapLoginHandler.Login(new Credentials(username, password));
            return contract;
        }

        public GenericContract request_onboarding(string pin)
        {
            return new GenericContract { Success = _plapLoginHandler.Onboard(pin) };
        }

        public LoginContract get_login_status()
        {
            Log.Info("Received request to get login status");
            return _plapLoginHandler.GetPlapLoginContract();
        }

        public GenericContract check_ldap_connection(bool forceKill)
        {
            Log.Info($"Received request to check LDAP connection for domain '{_domain}' with force kill set to '{forceKill}'");

            if (forceKill)
            {
                Log.Info("Stop any ongoing LDAP check");
                // Only a completed task is disposed. A running one is just dropped: it keeps
                // running, but its result is no longer read.
                if (_checkLdapTask != null && _checkLdapTask.IsCompleted)
                    _checkLdapTask.Dispose();
                _checkLdapTask = null;
            }

            // Because && binds tighter than ||, a new check starts when there is no task or the
            // last one finished with false. A running task, or one that returned true, is kept.
            // Example: the first poll starts a task and returns false. If that task ends false,
            // the next poll starts a retry; if it ends true, later polls return true.
            if (_checkLdapTask == null || _checkLdapTask.IsCompleted && !_checkLdapTask.Result) 
            {
                Log.Info("Start a new LDAP check");
                _checkLdapTask = Task.Factory.StartNew(() => Queries.IsConnected(_domain));
            }

            // The call never waits for the task: Success is true only if the current task has
            // already completed with true.
            return new GenericContract
            {
                Success = _checkLdapTask.IsCompleted && _checkLdapTask.Result
            };
        }

        public override StatusContract get_status()
        {
            Log.Info("Received request to get status");
            // Errors holds at most one entry, the handler's SetupError. When there is none it is
            // an empty list rather than null.
            return new StatusContract
            {
                Status = _plapLoginHandler.PlapStatus,
                Errors = _plapLoginHandler.SetupError != null ? new List<string> {_plapLoginHandler.SetupError} : new List<string>()
            };
        }

        public GenericContract request_logout()
        {
            Log.Info("Received request to logout");
            var contract = new GenericContract { Success = false };

            // As in request_login, nothing happens while a PLAP session is active: Success stays
            // false and the consumer is not updated.
            if (_plapSessionConsumer.UserPlapSessionIsActive)
            {
                Log.Info("User is already logged in, skipping action");
                return contract;
            }

            _plapSessionConsumer.LoggedOutPlapUser();
            contract.Success = _plapLoginHandler.RequestLogout();
            return contract;
        }

        /// <summary>
        /// Unlike request_logout, this path neither checks the active session nor updates the
        /// session consumer, and it ignores the handler's result.
        /// </summary>
        protected override void Logout()
        {
            _plapLoginHandler.RequestLogout();
        }

        /// <summary>
        /// Errors reported here are only logged, and the code is left out of the log line.
        /// </summary>
        public override void on_error(long code, string message)
        {
            Log.Error("Received unhandled error. " + message);
        }
    }
}
