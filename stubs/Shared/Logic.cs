// Replaces the maker's shared library (Shared.Client.Logic). Stand-in for the SDP client logic:
// it signs in at the sign-in server named by the settings' controller URL and offers its steps as
// actions in the action center. Tunnels and gateways are not built.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Config;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Proxy;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic
{
    public class LogicFactory
    {
        public LogicFactory(AppConfiguration config, IClientCommunicationFactory driverCommunication,
            ActionCenter actionCenter, IVersionUpdateLogic versionUpdateLogic, ClientType clientType)
        {
            ActionCenter = actionCenter;
            actionCenter.SetupLogic = new SetupLogic(config.SettingsManager, actionCenter, versionUpdateLogic, clientType);
        }

        public static LogicFactory Proxy(AppConfiguration config, ProxyVpnDriver driver, ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic)
        {
            return new LogicFactory(config, null, actionCenter, versionUpdateLogic, ClientType.ProxyLogin);
        }

        public ActionCenter ActionCenter { get; }

        public void Start() => ActionCenter.SetupLogic.RetrieveSetup(e => ActionCenter.ShowError(new ErrorMessage(e.Message)));
    }

    /// <summary>
    /// Talks to the sign-in server: GET setup, POST login and onboard. Each answer becomes the
    /// next pending action or the connected state.
    /// </summary>
    public class SetupLogic
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly ISettingsManager _settingsManager;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ClientType _clientType;

        internal SetupLogic(ISettingsManager settingsManager, ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic, ClientType clientType)
        {
            _settingsManager = settingsManager;
            ActionCenter = actionCenter;
            _versionUpdateLogic = versionUpdateLogic;
            _clientType = clientType;
        }

        internal ActionCenter ActionCenter { get; }
        internal List<string> Providers { get; private set; } = new List<string>();

        /// <summary>
        /// Runs in the background; offers a sign-in action when nothing is pending and the client
        /// is not logged in.
        /// </summary>
        public void RetrieveSetup(Action<Exception> onError) => Task.Run(() =>
        {
            try
            {
                Providers = Request("setup", null)["providers"]?.ToObject<List<string>>() ?? new List<string>();
                if (!ActionCenter.ConnectionStatus.IsLoggedIn() && ActionCenter.GetPendingConsumerActions().Count == 0)
                {
                    ActionCenter.SetPendingAction(new SignInAction(this));
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Retrieving setup failed: {e.Message}");
                onError(e);
            }
        });

        internal void Submit(string path, string username, object body) => Task.Run(() =>
        {
            try
            {
                Apply(Request(path, body), username);
            }
            catch (Exception e)
            {
                Log.Warn($"Request '{path}' failed: {e.Message}");
                ActionCenter.SetPendingAction(new SignInAction(this, e.Message));
            }
        });

        internal string ClientTypeName => _clientType.ToString();

        private JObject Request(string path, object body)
        {
            var controllerUrl = _settingsManager.ControllerUrl;
            if (string.IsNullOrEmpty(controllerUrl))
            {
                throw new InvalidOperationException("Controller URL is not configured");
            }

            var uri = new Uri(controllerUrl.TrimEnd('/') + "/" + path);
            using var response = body == null
                ? Http.GetAsync(uri).GetAwaiter().GetResult()
                : Http.PostAsync(uri, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        private void Apply(JObject answer, string username)
        {
            var updateUrl = answer["updateUrl"]?.ToString();
            if (!string.IsNullOrEmpty(updateUrl))
            {
                Log.Info($"Update offered at '{updateUrl}'");
                _versionUpdateLogic.TriggerVersionUpdate(updateUrl);
            }

            var onboarding = answer["onboarding"];
            if (answer["status"]?.ToString() == "connected")
            {
                ActionCenter.ConnectionStatus = ConnectionStatus.ConnectedFull;
                ActionCenter.SetPendingAction(null);
            }
            else if (answer["errors"] is JArray errors)
            {
                ActionCenter.SetPendingAction(new SignInAction(this, errors.Select(e => e.ToString()).ToArray()));
            }
            else if (onboarding?["kind"]?.ToString() == "totp")
            {
                ActionCenter.SetPendingAction(new OnBoardingOtpAction(this, username, onboarding["secret"]?.ToString(),
                    onboarding["barcode"]?.ToString(), onboarding["message"]?.ToString()));
            }
            else if (onboarding != null)
            {
                ActionCenter.SetPendingAction(new ProviderAction(this, onboarding["kind"]?.ToString()));
            }
        }
    }

    public abstract class LoginAction : ILoginAction
    {
        private readonly List<ErrorMessage> _errors;

        protected LoginAction(SetupLogic logic, params string[] errors)
        {
            Logic = logic;
            _errors = errors.Select(error => new ErrorMessage(error)).ToList();
        }

        protected SetupLogic Logic { get; }
        public bool Authenticating { get; protected set; }

        public List<ErrorMessage> GetErrorMessages() => _errors;

        /// <summary>
        /// Submitting an action that is not the sign-in starts the sign-in again.
        /// </summary>
        public virtual void SubmitWithLinks(bool rememberCredentials, bool followLinks) =>
            Logic.ActionCenter.SetPendingAction(new SignInAction(Logic));

        public virtual void PlapResponse(IConfiguratorManager configuratorManager) => throw new NotSupportedException();

        public void Cancel() => Logic.ActionCenter.RemovePendingAction(this);
    }

    /// <summary>
    /// Submitting starts the sign-in with the configured provider, which asks for the credentials.
    /// </summary>
    public class SignInAction : LoginAction, IAuthenticationsAction
    {
        public SignInAction(SetupLogic logic, params string[] errors) : base(logic, errors)
        {
        }

        public override void SubmitWithLinks(bool rememberCredentials, bool followLinks)
        {
            Authenticating = true;
            Logic.ActionCenter.SetPendingAction(new ProviderAction(Logic, null));
        }
    }

    /// <summary>
    /// Asks for the credentials of a provider, or for an on-boarding kind that only the user's
    /// own client can do.
    /// </summary>
    public class ProviderAction : LoginAction
    {
        private readonly string _onboardingKind;

        public ProviderAction(SetupLogic logic, string onboardingKind) : base(logic)
        {
            _onboardingKind = onboardingKind;
        }

        public override void PlapResponse(IConfiguratorManager configuratorManager)
        {
            if (_onboardingKind != null)
            {
                throw new OnboardingProviderNotSupportedException(_onboardingKind);
            }

            var provider = configuratorManager.Provider;
            if (!Logic.Providers.Contains(provider))
            {
                throw new ProviderNotSupportedException(provider);
            }

            var credentials = configuratorManager.GetCredentials();
            Authenticating = true;
            Logic.Submit("login", credentials?.Username, new
            {
                username = credentials?.Username, password = credentials?.Password, provider, clientType = Logic.ClientTypeName
            });
        }
    }
}

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// On-boarding with a TOTP secret: the user scans the barcode (a base64 JPEG), then Otp and
    /// Submit send the code.
    /// </summary>
    public class OnBoardingOtpAction : LoginAction
    {
        private readonly string _username;

        public OnBoardingOtpAction(SetupLogic logic, string username, string secret, string barcode, string message) : base(logic)
        {
            _username = username;
            Secret = secret;
            Barcode = barcode;
            Message = message;
        }

        public string Secret { get; }
        public string Barcode { get; }
        public string Message { get; }
        public bool Push => false;
        public bool WaitingPush => false;
        public string Otp { get; set; }

        public void Submit()
        {
            Authenticating = true;
            Logic.Submit("onboard", _username, new { username = _username, otp = Otp });
        }
    }
}

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public interface IVersionUpdateLogic
    {
        bool TriggerVersionUpdate(string url);
        bool HasPendingVersionUpdate();
        bool StartUpdating();
    }

    /// <summary>
    /// Downloads the installer into its folder in the background, verifies it and records the
    /// pending update in the settings; StartUpdating runs it later.
    /// </summary>
    public abstract class VersionUpdateLogic : IVersionUpdateLogic
    {
        private readonly IActionCenterProvider _actionCenter;

        protected VersionUpdateLogic(ISettingsManager settingsManager, IActionCenterProvider actionCenter, string installerDownloadTempPath)
        {
            SettingsManager = settingsManager;
            _actionCenter = actionCenter;
            InstallerDownloadTempPath = installerDownloadTempPath;
        }

        protected ISettingsManager SettingsManager { get; }
        protected string InstallerDownloadTempPath { get; }

        public bool TriggerVersionUpdate(string url)
        {
            if (!OnTriggerUpdate(url))
            {
                return false;
            }

            Task.Run(async () =>
            {
                try
                {
                    var filePath = System.IO.Path.Combine(InstallerDownloadTempPath, System.IO.Path.GetFileName(new Uri(url).LocalPath));
                    using (var http = new HttpClient())
                    {
                        await System.IO.File.WriteAllBytesAsync(filePath, await http.GetByteArrayAsync(url));
                    }

                    OnDownloadComplete(filePath);
                    if (!VerifyInstaller(filePath))
                    {
                        Log.Warn($"Installer '{filePath}' failed verification");
                        return;
                    }

                    SettingsManager.HasPendingVersionUpdate = true;
                    Log.Info($"Update '{filePath}' is pending");
                }
                catch (Exception e)
                {
                    Log.Warn($"Downloading update '{url}' failed: {e.Message}");
                }
            });
            return true;
        }

        public bool HasPendingVersionUpdate() => SettingsManager.HasPendingVersionUpdate;

        public abstract bool StartUpdating();

        protected void ShowError(ErrorMessage error) => _actionCenter.ShowError(error);

        protected abstract bool OnTriggerUpdate(string url);
        protected abstract void OnDownloadComplete(string filePath);
        protected abstract bool VerifyInstaller(string filePath);
    }
}

namespace Shared.Client.Logic.AutoUpdate
{
    public class NullVersionUpdateLogic : IVersionUpdateLogic
    {
        public bool TriggerVersionUpdate(string url) => false;
        public bool HasPendingVersionUpdate() => false;
        public bool StartUpdating() => false;
    }
}
