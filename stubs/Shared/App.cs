// Replaces the maker's shared library (Shared.Client.App): the application that runs the client
// logic with a service listener, its configuration and the JSON-RPC sessions of connected UIs.
using System;
using System.Collections.Generic;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Service;
using Shared.Client.Tokens;
using Shared.Communication.JsonRpc;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;

namespace Shared.Client.App.Interfaces
{
    public interface ISettingsManager
    {
        bool HasPendingVersionUpdate { get; set; }
        string ControllerUrl { get; }
        string Provider { get; }
    }

    public interface ISecureStorage
    {
        void Store(string key, string secret);
        string Read(string key);
        void Remove(string key);
    }

    public interface ISystemInformationProvider
    {
        string GetClientVersion();
    }

    public interface IDeviceScriptHandler
    {
    }

    public interface IConfiguratorManager
    {
        string Provider { get; }
        void StoreCredentials(Credentials credentials);
        Credentials GetCredentials();
        void RemoveCredentials();
    }
}

namespace Shared.Client.App.Configuration
{
    public class AppConfiguration
    {
        public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage)
        {
            SettingsManager = settingsManager;
            SecureStorage = secureStorage;
        }

        public ISettingsManager SettingsManager { get; }
        public ISecureStorage SecureStorage { get; }
        public ISystemInformationProvider SystemInformationProvider { get; set; }
        public OnDemandClaimProvider DemandClaimProvider { get; set; }
        public IDeviceScriptHandler DeviceScriptHandler { get; set; }
        public UserPlatformTools PlatformTools { get; set; }
        public FIDO2OverUSBCommunication FIDO2Communication { get; set; }
    }
}

namespace Shared.Client.App.Connection
{
    /// <summary>
    /// Gives each connected UI a JSON-RPC session; a lost connection asks the app to exit when
    /// told to.
    /// </summary>
    public class LiveAppHandler
    {
        private readonly IActionCenterConsumer _actionCenter;
        private readonly bool _quitOnConnectionLost;
        private readonly List<JsonRpcWorker> _liveApps = new List<JsonRpcWorker>();
        private bool _disposed;

        public LiveAppHandler(IActionCenterConsumer actionCenter, bool quitOnConnectionLost, bool useLimitedRpc)
        {
            _actionCenter = actionCenter;
            _quitOnConnectionLost = quitOnConnectionLost;
        }

        public JsonRpcWorker CreateLiveApp(ITextMessageCommunication communication)
        {
            lock (_liveApps)
            {
                if (_disposed)
                {
                    return null;
                }

                var liveApp = new JsonRpcWorker(new LiveAppJsonRpcService(_actionCenter), communication, "liveapp.jsonrpc", true);
                liveApp.OnClosed += () =>
                {
                    lock (_liveApps) _liveApps.Remove(liveApp);
                    liveApp.Dispose();
                    Log.Info("UI connection closed");
                    if (_quitOnConnectionLost)
                    {
                        _actionCenter.RequestExit();
                    }
                };
                _liveApps.Add(liveApp);
                liveApp.Start();
                return liveApp;
            }
        }

        public void Dispose(bool killConnections)
        {
            lock (_liveApps)
            {
                _disposed = true;
                if (killConnections)
                {
                    _liveApps.ForEach(liveApp => liveApp.Dispose());
                }
            }
        }
    }

    public class LiveAppJsonRpcService
    {
        private readonly IActionCenterConsumer _actionCenter;

        public LiveAppJsonRpcService(IActionCenterConsumer actionCenter)
        {
            _actionCenter = actionCenter;
        }

        public StatusContract get_status() => new StatusContract
        {
            Status = _actionCenter.ConnectionStatus.ToString(), Errors = _actionCenter.Errors
        };
    }
}

namespace Shared.Client.App
{
    /// <summary>
    /// Runs the logic and serves it through the listener, until an exit is requested; as a system
    /// service Start returns at once and Stop ends it.
    /// </summary>
    public class App : ISystemService, IDisposable
    {
        private readonly LogicFactory _logicFactory;
        private readonly IServiceListenerFactory _listenerFactory;
        private IServiceListener _listener;

        public App(LogicFactory logicFactory, IServiceListenerFactory listenerFactory)
        {
            _logicFactory = logicFactory;
            _listenerFactory = listenerFactory;
        }

        public void RunUntilExit()
        {
            Start();
            _logicFactory.ActionCenter.WaitForExit();
            Log.Info("Exit requested");
        }

        public void Start()
        {
            _logicFactory.Start();
            _listener = _listenerFactory.CreateServiceListener();
            _listener.Start();
        }

        public void Stop()
        {
            _logicFactory.ActionCenter.RequestExit();
            Dispose();
        }

        public void Dispose()
        {
            _listener?.Dispose();
            _listener = null;
        }

        /// <summary>
        /// Runs the function in Release builds only; Debug builds get 0.
        /// </summary>
        public static int EvaluateIfRelease(Func<int> function)
        {
#if DEBUG
            return 0;
#else
            return function();
#endif
        }
    }

    /// <summary>
    /// Keeps the sign-in credentials in the secure storage; the provider comes from the settings.
    /// </summary>
    public class ConfiguratorManager : IConfiguratorManager
    {
        private readonly AppConfiguration _config;

        public ConfiguratorManager(AppConfiguration config)
        {
            _config = config;
        }

        public string Provider => _config.SettingsManager.Provider;

        public void StoreCredentials(Credentials credentials)
        {
            _config.SecureStorage.Store("username", credentials.Username);
            _config.SecureStorage.Store("password", credentials.Password);
        }

        public Credentials GetCredentials()
        {
            var username = _config.SecureStorage.Read("username");
            return username == null ? null : new Credentials(username, _config.SecureStorage.Read("password"));
        }

        public void RemoveCredentials()
        {
            _config.SecureStorage.Remove("username");
            _config.SecureStorage.Remove("password");
        }
    }

    /// <summary>
    /// Stand-in: platform tools of the user's session are not used here.
    /// </summary>
    public class UserPlatformTools
    {
    }
}
