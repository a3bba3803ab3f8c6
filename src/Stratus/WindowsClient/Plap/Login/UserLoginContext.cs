/*
 * Runs the login session for one Windows user in two stages. Run first starts the service
 * executable as the current user with the " utility -w" arguments and waits on it with a 60000
 * limit. It then creates and starts a service listener keyed by the user's domain and name, and
 * starts the UI executable with " --plap". Both stages run as tasks tied to one cancellation
 * source. Dispose cancels that source, disposes the listener and ends the UI process, and it logs
 * any error instead of throwing it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Service;
using Shared.Debug;
using Stratus.WindowsClient.Plap.Factory;
using Windows.Shared.Utils;
using Windows.Shared.UserSessionInfo;
using static Windows.Shared.Utils.ProcessExtensions;

namespace Stratus.WindowsClient.Plap.Login {
	public class UserLoginContext : IDisposable {

		/// <summary>
		/// Dispose cancels this source; a stage whose task has not started by then is cancelled,
		/// and its await throws, so Run returns false.
		/// </summary>
		private readonly CancellationTokenSource _clientCancellationToken = new CancellationTokenSource();

		private const string UiParams = " --plap";
		private const string ServiceParams = " utility -w";

		private readonly PlapPipeServiceListenerFactory _serviceListenerFactory;
		private readonly string _uiPath;
		private readonly string _servicePath;
		private readonly WindowsUser _user;

		/// <summary>
		/// Replaced on each StartClient and disposed in Dispose.
		/// </summary>
		private IServiceListener _serviceListener;
		/// <summary>
		/// Stays null until the UI process has started, so Dispose has nothing to terminate before
		/// that.
		/// </summary>
		private ProcessInformation? _process = null;

		public UserLoginContext(PlapPipeServiceListenerFactory serviceListenerFactory, string uiPath, string servicePath, WindowsUser user) {
			_serviceListenerFactory = serviceListenerFactory;
			_uiPath = uiPath;
			_servicePath = servicePath;
			_user = user;
		}

		public void Dispose() {
			// Cancel runs first so that a stage still pending in Run cannot start after cleanup.
			_clientCancellationToken.Cancel();
			try {
				_serviceListener?.Dispose();
			} catch (Exception e) {
				Log.Trace($"Service listener threw error '{e.Message}'");
			}

			try {
				TerminateProcess(_process);
			} catch (Exception e) {
				Log.Trace($"Failed to terminate process '{e.Message}'");
			}
		}

		/// <summary>
		/// Returns without acting when no UI process has been recorded.
		/// </summary>
		private void TerminateProcess(ProcessInformation? processHandle) {
			if (!_process.HasValue) return;
			Log.Info("Terminating EvsaTix process");
			ProcessExtensions.TerminateProcess(processHandle.GetValueOrDefault());
		}

		public async Task<bool> Run() {

			try {
				// WaitForWindows catches its own exceptions and returns false, so this catch only
				// sees errors from scheduling or cancelling the task.
				await Task.Factory.StartNew(WaitForWindows, _clientCancellationToken.Token);
			}
			catch (Exception e) {
				Log.Error($"Error occured when waiting for tray '{e.Message}'");
				return false;
			}

			try {
				await Task.Factory.StartNew(StartClient, _clientCancellationToken.Token);
			}
			catch (Exception e) {
				Log.Error($"Error occured when starting client process '{e.Message}'");
				return false;
			}
			return true;
		}

		private bool WaitForWindows() {

			try {
				Log.Info($"Waiting for Windows to boot '{_servicePath}'");

				var process = StartProcessAsCurrentUser(_servicePath, ServiceParams, null, false);
				WaitForProcess(process, 60000);
			}
			catch (Exception e) {
				Log.Error($"Waiting for Windows failed with '{e.Message}'");
				return false;
			}

			return true;
		}

		private bool StartClient() {
			// The earlier listener is disposed before it is replaced, so a repeated StartClient
			// leaves only one listener running.
			_serviceListener?.Dispose();
			_serviceListener = _serviceListenerFactory.CreateServiceListener(CreateUserId(_user));
			_serviceListener.Start();

			Log.Info($"Start new Ui process using path '{_uiPath}' for '{_user.Name}'");

			try {
				_process = StartProcessAsCurrentUser(_uiPath, UiParams, null, true);
				// A null handle counts as a failure, but the listener started above stays running
				// until Dispose.
				if (!_process.HasValue) {
					Log.Error("Invalid process handle returned when starting UI for PLAP");
					return false;
				}
			}
			catch (Exception e) {
				Log.Error($"Could not start process '{e.Message}'");
				return false;
			}

			return true;
		}

		private static string CreateUserId(WindowsUser user) {
			return user.Domain + @"\" + user.Name;
		}
	}
}
