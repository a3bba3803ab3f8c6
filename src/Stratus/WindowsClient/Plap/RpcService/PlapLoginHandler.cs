/*
 * Drives a login through the ActionCenter and reports its progress as LoginContract objects. The
 * constructor subscribes to pending-action updates. For each update, the first pending login
 * action is stored, and the handler then records its errors, keeps it as the onboarding action,
 * waits for credentials, or answers it through PlapResponse. Initialize, Login, Onboard and the
 * update handler set _loginOnGoing, _onboarding and _lastError, and GetPlapLoginContract reads
 * these to pick a Status. Login works only after an authentication action is stored, which
 * IsInitialized reports as Initialized, and Onboard needs a stored onboarding action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Exceptions;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Stratus.WindowsClient.Utility;
using Windows.Shared.UserSessionInfo;

namespace Stratus.WindowsClient.Plap.RpcService {
	public class PlapLoginHandler : IServiceConfigHandler, IDisposable {

		public enum InitializeStatusCode {
			Initializing,
			Initialized,
			AlreadyLoggedIn,
			OtherUserLoggedIn
		}

		/// <summary>
		/// Each state's name becomes the contract's Status string through ToString.
		/// </summary>
		public enum LoginState {
			Stopped,
			Waiting,
			Success,
			OnboardingRequired,
			Error,
			ErrorOnboarding
		}

		/// <summary>
		/// In GetLoginContract, Onboarding maps to ErrorOnboarding and Generic maps to Error.
		/// </summary>
		private enum ErrorCode {
			Success,
			Generic,
			Onboarding
		}

		/// <summary>
		/// Cleared by CleanState; set by a setup failure, by action error messages, or by an
		/// unsupported provider.
		/// </summary>
		private ServiceError<ErrorCode> _lastError;
		private readonly ActionCenter _actionCenter;

		public string SetupError { get; private set; }
		private readonly IConfiguratorManager _configurationManager;

		/// <summary>
		/// Set by Dispose so that later action updates are ignored.
		/// </summary>
		private bool _stopRunning = false;
		/// <summary>
		/// True while a submission is awaited; it separates Waiting from Stopped in
		/// GetLoginContract.
		/// </summary>
		private bool _loginOnGoing = false;
		/// <summary>
		/// Set after a pin is submitted, so the contract stops asking for onboarding.
		/// </summary>
		private bool _onboarding = false;

		private ILoginAction _loginAction = null;
		private OnBoardingOtpAction _onboardingAction = null;

		public string PlapStatus => GetConnectionStatusString(_actionCenter.ConnectionStatus);

		public PlapLoginHandler(ActionCenter actionCenter, IConfiguratorManager configurationManager) {
			_actionCenter = actionCenter;
			_configurationManager = configurationManager;

			// This will handle the login for us
			_actionCenter.OnPendingConsumerActionsUpdated += ConsumerActionsUpdated;
		}

		public void Dispose() {
			_stopRunning = true;
			_actionCenter.OnPendingConsumerActionsUpdated -= ConsumerActionsUpdated;
		}

		private void CleanState() {
			_actionCenter.CleanState();
			_lastError = null;
			_onboarding = false;
			_loginOnGoing = false;
		}

		/// <summary>
		/// Clears state and fetches the setup again, with errors recorded through the callback. It
		/// then resubmits the stored action, or else the first pending one. With no action and a
		/// logged-in service, it logs out so that the service offers a new action.
		/// </summary>
		public void SetConfigRenewed() {
			CleanState();
			_actionCenter.SetupLogic.RetrieveSetup(delegate (Exception e) {
				_lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, e.Message);
				SetupError = e.Message;
			});

			var action = _loginAction ?? GetLoginAction();
			if (action == null) {
				if (_actionCenter.ConnectionStatus.IsLoggedIn()) {
					Log.Debug("No action exists and service is connected, logout!");
					RequestLogout();
				} else Log.Warn("No action exists, wait for service to respond with new");
				return;
			}

			_loginOnGoing = true;
			action.SubmitWithLinks(false, true);
		}

		public void Reload() {
			Log.Info("Reloading configuration.");
			SetConfigRenewed();
		}

		/// <summary>
		/// True only for an IAuthenticationsAction that is not authenticating, which means it is
		/// ready to accept credentials.
		/// </summary>
		private bool CheckActionAuthenticating(ILoginAction loginAction) {
			return loginAction != null && !loginAction.Authenticating && loginAction is IAuthenticationsAction;
		}

		public InitializeStatusCode Initialize(string username, string domain, string loggedInPlapUser, bool userActiveSession) {

			if (CheckUserAlreadyLoggedIn(username, domain, loggedInPlapUser)) {
				Log.Debug("Requested user is already logged in.");
				return InitializeStatusCode.AlreadyLoggedIn;
			}

			if (userActiveSession) {
				Log.Debug("There is another user logged in already.");
				return InitializeStatusCode.OtherUserLoggedIn;
			}

			// Drops any earlier onboarding action so that an old prompt is not shown to the new
			// user.
			_onboardingAction = null;

			CleanState();

			// A ready authentication action survives CleanState, so credentials can be sent at
			// once.
			if (CheckActionAuthenticating(_loginAction)) {

				Log.Debug("LoginAction is in good state.");
				return InitializeStatusCode.Initialized;
			}

			// Clean credentials, otherwise PLAP might fail signin
			_configurationManager.RemoveCredentials();

			// Request disconnect unconditionally because credentials could have changed
			if (RequestLogout()) {
				// A logout was issued; the stored action is dropped so that the next update can
				// supply a fresh one.
				Log.Debug("Service is connected but not from the requested user.");
				_loginAction = null;
			}
			else {
				// The service is already disconnected, so Reload resubmits an action and prompts
				// the service to respond.
				Log.Debug("Reload service to get a login action");
				Reload();
			}



			return InitializeStatusCode.Initializing;
		}
		/// <summary>
		/// Reports Initialized only when the service is disconnected and the stored action accepts
		/// credentials.
		/// </summary>
		public InitializeStatusCode IsInitialized() {
			return _actionCenter.ConnectionStatus.IsDisconnected() && CheckActionAuthenticating(_loginAction)
				? InitializeStatusCode.Initialized
				: InitializeStatusCode.Initializing;
		}

		private bool CheckUserAlreadyLoggedIn(string username, string domain, string loggedInPlapUser) {

			string userString = WindowsUser.CreateUserString(username, domain);

			// The match counts only while logged in, and it compares the names case-insensitively
			// under the current culture.
			if (_actionCenter.ConnectionStatus.IsLoggedIn() && string.Equals(userString, loggedInPlapUser, StringComparison.CurrentCultureIgnoreCase)) {
				Log.Debug($"Service is already logged in for user '{userString}', no need to reinitialize");
				return true;
			}

			return false;
		}

		public bool Login(Credentials credentials) {
			Log.Debug($"Doing login with '{credentials}'");
			// Credentials are refused until an authentication action is stored.
			if (!CheckActionAuthenticating(_loginAction)) {
				Log.Warn("Can't login, no action exists");
				return false;
			}

			Log.Info("Request to login for user '" + credentials.Username + "'");

			// Store credentials even the login fails
			_configurationManager.StoreCredentials(credentials);

			// Reconfigure now the login action to reflect new credentials
			SetConfigRenewed();

			// True means the request was submitted, not that the login succeeded;
			// GetPlapLoginContract reports the outcome.
			return true;
		}

		/// <summary>
		/// Returns false when already disconnected. Otherwise it clears _loginOnGoing, so without
		/// an error the contract reads Stopped until the next submission.
		/// </summary>
		public bool RequestLogout() {
			if (_actionCenter.ConnectionStatus.IsDisconnected()) {
				return false;
			}

			Log.Debug("Logging out PLAP service");

			_loginOnGoing = false;
			_actionCenter.Logout(null, true);
			return true;
		}

		/// <summary>
		/// Only the two partial-connection states get custom text; any other state uses its enum
		/// name.
		/// </summary>
		private static string GetConnectionStatusString(ConnectionStatus status) {
			switch (status) {
				case ConnectionStatus.ConnectedHalf:
					return "Connected to 0 gateways.";
				case ConnectionStatus.ConnectedHalfUdp:
					return "Connected to some gateways but not all.";
				default:
					return status.ToString();
			}
		}

		public LoginContract GetPlapLoginContract() {

			LoginContract contract;
			// The onboarding prompt appears only for a non-push onboarding action before a pin is
			// sent. Push onboarding is shown instead through GetLoginContract's waiting message.
			if (_onboardingAction != null && !_onboardingAction.Push && !_onboarding) {
				contract = GetOnboardingLoginContract();
			}
			else {
				contract = GetLoginContract();
			}

			Log.Debug($"Current login status '{contract.Status}'");

			// A period is appended to the message, for example "Unsupported provider" becomes
			// "Unsupported provider."; with no error the field is empty.
			contract.Error = _lastError?.ErrorMessage != null ? _lastError?.ErrorMessage + "." : "";

			return contract;
		}

		private LoginContract GetOnboardingLoginContract() {
			Log.Debug("OnboardingAction found");

			var contract = new LoginContract {
				Status = LoginState.OnboardingRequired.ToString(),
				OnboardingSecret = _onboardingAction.Secret,
				OnboardingMessage = _onboardingAction.Message
			};

			// An image is produced only when the action carries a barcode.
			if (!String.IsNullOrEmpty(_onboardingAction.Barcode)) {
				contract.OnboardingImage = Graphics.ConvertToBitmap(_onboardingAction.Barcode);
			}

			return contract;
		}

		/// <summary>
		/// ConnectedFull reports Success even when an error is recorded. After that, an error
		/// outranks the waiting and stopped states. An error of type Success leaves the default
		/// Success state.
		/// </summary>
		private LoginContract GetLoginContract() {
			LoginState state = LoginState.Success;
			string waitingMessage = "";

			// NO error and we are loggedin, return result
			if (_actionCenter.ConnectionStatus == ConnectionStatus.ConnectedFull) {
				Log.Debug("Service is connected");
				state = LoginState.Success;
			}
			else if (_lastError != null) {
				switch (_lastError.ErrorType) {
					case ErrorCode.Onboarding:
						Log.Info("PLAP tried logging in using unsupported on-boarding '" + _lastError.ErrorMessage + "'");
						state = LoginState.ErrorOnboarding;
						break;
					case ErrorCode.Generic:
						Log.Debug("There are errors '" + _lastError.ErrorMessage + "'");
						state = LoginState.Error;
						break;
				}
			}
			else {
				if (_loginOnGoing) {
					Log.Debug("Waiting for service to handle request!");
					state = LoginState.Waiting;

					if (_onboardingAction != null && _onboardingAction.WaitingPush) {
						Log.Debug("Waiting for push onboarding");
						waitingMessage = _onboardingAction.Message ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
					}
					else {
						// While the service is already logged in, the message reads as connecting
						// rather than signing in.
						waitingMessage = _actionCenter.ConnectionStatus.IsLoggedIn() ? "Connecting to EvsaTix SDP" : "Signing into EvsaTix SDP";
					}
				}
				else {
					Log.Debug("Service stopped unexpectedly");
					state = LoginState.Stopped;
				}
			}

			return new LoginContract {
				Status = state.ToString(),
				WaitingMessage = waitingMessage
			};
		}

		public bool Onboard(string pin) {
			if (_onboardingAction == null) {
				return false;
			}

			Log.Debug("Submit onboarding pin");

			// CleanState resets both flags, so they are set again after it.
			CleanState();
			_onboarding = true;
			_loginOnGoing = true;

			_onboardingAction.Otp = pin;
			_onboardingAction.Submit();

			return true;
		}

		/// <summary>
		/// When the first pending item is not a login action, the stored action is kept unchanged.
		/// </summary>
		private void ConsumerActionsUpdated() {
			var action = GetLoginAction();
			if (action == null) return;

			Log.Debug($"Stored a loginaction '{action.GetType()}' for PLAP service");

			_loginAction = action;
			HandleLoginAction(action);
		}

		private ILoginAction GetLoginAction() {
			var actions = _actionCenter.GetPendingConsumerActions();
			if (actions == null || actions.Count == 0) {
				return null;
			}
			// The cast yields null when the first pending action is not an ILoginAction.
			return actions.First() as ILoginAction;
		}

		/// <summary>
		/// Checks in order: skip while authenticating or disposed, record errors, keep an
		/// onboarding action, wait for Login on an authentication action, and otherwise respond
		/// automatically.
		/// </summary>
		private void HandleLoginAction(ILoginAction loginAction) {
			if (loginAction.Authenticating || _stopRunning) {
				Log.Trace("Service is authenticating or should be disposed");
				return;
			}

			List<string> errors = GetErrors(loginAction);
			bool isError = errors != null && errors.Count > 0;

			if (isError) {
				Log.Trace("Login action contained errors");
				_lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, string.Join(" ", errors));
				_loginOnGoing = false;
				return;
			}

			if (loginAction is OnBoardingOtpAction onBoardingOtpAction) {
				Log.Debug("Got onboarding action");
				_onboardingAction = onBoardingOtpAction;
				return;
			}

			if (CheckActionAuthenticating(loginAction)) {
				Log.Debug("Got authentication action");
				return;
			}

			RespondToAction(loginAction);
		}

		/// <summary>
		/// Only the two unsupported-provider exceptions are handled here: the error is recorded,
		/// waiting stops and the action is cancelled. Other exceptions propagate to the update
		/// handler.
		/// </summary>
		private void RespondToAction(ILoginAction loginAction) {
			Log.Debug("Responding to action.");
			try {
				loginAction.PlapResponse(_configurationManager);
				return;
			}
			catch (OnboardingProviderNotSupportedException) {
				Log.Warn("On-boarding with two-factor authentication not supported in PLAP.");
				_lastError = new ServiceError<ErrorCode>(ErrorCode.Onboarding, "On-boarding not supported");
			}
			catch (ProviderNotSupportedException) {
				Log.Warn("Unsupported provider selected.");
				_lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, "Unsupported provider");
			}

			_loginOnGoing = false;
			loginAction.Cancel();
		}

		/// <summary>
		/// Returns null when the action has no messages, and keeps only the entries that
		/// ErrorMessage.HasError accepts.
		/// </summary>
		private static List<string> GetErrors(ILoginAction loginAction) {
			var messages = loginAction.GetErrorMessages();
			return messages?
				.Where(ErrorMessage.HasError)
				.Select(error => error.Message)
				.ToList();
		}
	}
}
