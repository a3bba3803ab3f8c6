// Replaces the maker's shared library (Shared.Service): service errors and interfaces, the
// configurator JSON-RPC base and the listener that serves one JSON-RPC service.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Interfaces;
using Shared.Client.Service;
using Shared.Communication.JsonRpc;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Configurator.Contracts.Responses;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    public class ServiceError<T>
    {
        public ServiceError(T errorType, string errorMessage)
        {
            ErrorType = errorType;
            ErrorMessage = errorMessage;
        }

        public T ErrorType { get; }
        public string ErrorMessage { get; }
    }
}

namespace Shared.Service.Exceptions
{
    public class ProviderNotSupportedException : Exception
    {
        public ProviderNotSupportedException(string provider) : base($"Provider '{provider}' is not supported")
        {
        }
    }

    public class OnboardingProviderNotSupportedException : Exception
    {
        public OnboardingProviderNotSupportedException(string kind) : base($"On-boarding '{kind}' is not supported")
        {
        }
    }
}

namespace Shared.Service.Interfaces
{
    public interface IServiceServerCommunicationFactory
    {
        ICommunicationServer Create(bool start = true);
    }

    /// <summary>
    /// Start must return once the service runs; Stop ends it.
    /// </summary>
    public interface ISystemService
    {
        void Start();
        void Stop();
    }

    public interface IServiceConfigHandler
    {
        void Reload();
    }
}

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class GenericContract
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }
    }

    [DataContract]
    public class StatusContract
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "errors")]
        public List<string> Errors { get; set; }
    }
}

namespace Shared.Service.Configurator.Contracts.Responses
{
    public class ConfigurationResponse
    {
        public ConfigurationResponse(string value)
        {
            Value = value;
        }

        public string Value { get; }
        public bool Configured => !string.IsNullOrEmpty(Value);
    }
}

namespace Shared.Service.Configurator
{
    /// <summary>
    /// Reads the configuration that the sign-in needs from the settings.
    /// </summary>
    public class ConfigureParser
    {
        private readonly ISettingsManager _settingsManager;

        public ConfigureParser(ISettingsManager settingsManager)
        {
            _settingsManager = settingsManager;
        }

        public ConfigurationResponse GetControllerUrlResponse() => new ConfigurationResponse(_settingsManager.ControllerUrl);

        public ConfigurationResponse GetProviderResponse() => new ConfigurationResponse(_settingsManager.Provider);
    }

    /// <summary>
    /// Base of the configurator RPC endpoints; its public snake_case methods are the wire protocol.
    /// </summary>
    public abstract class ConfiguratorJsonRpcService
    {
        private readonly ConfigureParser _configureParser;
        private readonly IServiceConfigHandler _configHandler;

        protected ConfiguratorJsonRpcService(ConfigureParser configureParser, IServiceConfigHandler configHandler)
        {
            _configureParser = configureParser;
            _configHandler = configHandler;
        }

        public bool IgnoreAuthenticationParameters { get; protected set; }

        public virtual StatusContract get_status()
        {
            var configured = _configureParser.GetControllerUrlResponse().Configured;
            return new StatusContract { Status = configured ? "Configured" : "NotConfigured", Errors = new List<string>() };
        }

        public GenericContract reload()
        {
            _configHandler.Reload();
            return new GenericContract { Success = true };
        }

        public GenericContract logout()
        {
            Logout();
            return new GenericContract { Success = true };
        }

        public virtual void on_error(long code, string message)
        {
            Log.Error($"Received error {code}: {message}");
        }

        protected abstract void Logout();
    }
}

namespace Shared.Service.Configurator.ServiceHandler
{
    /// <summary>
    /// Serves one JSON-RPC service to every connection of the server the factory creates.
    /// </summary>
    public class JsonRpcServiceListenerFactory : IServiceListenerFactory
    {
        private readonly object _service;
        private readonly IServiceServerCommunicationFactory _serverFactory;

        public JsonRpcServiceListenerFactory(object service, IServiceServerCommunicationFactory serverFactory)
        {
            _service = service;
            _serverFactory = serverFactory;
        }

        public IServiceListener CreateServiceListener() => new Listener(_service, _serverFactory.Create(false));

        private class Listener : IServiceListener
        {
            private readonly ICommunicationServer _server;

            public Listener(object service, ICommunicationServer server)
            {
                _server = server;
                _server.OnConnectionOpen += communication =>
                {
                    var worker = new JsonRpcWorker(service, new TextLineStreamToMessageCommunication(communication), "service.jsonrpc", true);
                    worker.OnClosed += worker.Dispose;
                    worker.Start();
                };
            }

            public void Start() => _server.Start();

            public void Dispose() => _server.Dispose();
        }
    }
}
