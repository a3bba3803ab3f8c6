// Replaces the maker's shared library (Shared.Communication.JsonRpc): JSON-RPC 2.0 over a message
// channel, in both directions. Requests are dispatched to the service's public methods by name,
// with positional or named parameters.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Communication.JsonRpc
{
    public class NullJsonRpcService
    {
    }

    public class JsonRpcWorker : IDisposable
    {
        private readonly object _service;
        private readonly ITextMessageCommunication _communication;
        private readonly string _name;
        private readonly bool _ownsCommunication;
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JToken>> _pending =
            new ConcurrentDictionary<long, TaskCompletionSource<JToken>>();
        private long _lastId;

        /// <summary>
        /// Raised once, when the other side closes the channel or it fails.
        /// </summary>
        public event Action OnClosed;

        public JsonRpcWorker(object service, ITextMessageCommunication communication, string name, bool ownsCommunication)
        {
            _service = service;
            _communication = communication;
            _name = name;
            _ownsCommunication = ownsCommunication;
        }

        public void Start()
        {
            LongThread.Run(ReadLoop, _name);
        }

        public Task<T> RequestWithObjectTask<T>(string method, params object[] parameters)
        {
            var id = Interlocked.Increment(ref _lastId);
            var completion = new TaskCompletionSource<JToken>();
            _pending[id] = completion;
            Send(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = JArray.FromObject(parameters) });
            return completion.Task.ContinueWith(task => task.Result.ToObject<T>());
        }

        public void Notify(string method, object parameters)
        {
            Send(new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = JToken.FromObject(parameters) });
        }

        public void Dispose()
        {
            if (_ownsCommunication)
            {
                _communication.Dispose();
            }
        }

        private void Send(JObject message) => _communication.WriteMessage(message.ToString(Formatting.None));

        private void ReadLoop()
        {
            try
            {
                string message;
                while ((message = _communication.ReadMessage()) != null)
                {
                    Handle(JObject.Parse(message));
                }
            }
            catch (Exception e)
            {
                Log.Warn($"JSON-RPC '{_name}' stopped: {e.Message}");
            }

            Log.Debug($"JSON-RPC '{_name}' closed");
            foreach (var completion in _pending.Values)
            {
                completion.TrySetException(new System.IO.IOException("Connection closed"));
            }
            OnClosed?.Invoke();
        }

        private void Handle(JObject message)
        {
            var id = message["id"];
            if (message["method"] == null)
            {
                if (id != null && _pending.TryRemove(id.Value<long>(), out var completion))
                {
                    if (message["error"] != null) completion.SetException(new Exception(message["error"]["message"]?.ToString()));
                    else completion.SetResult(message["result"]);
                }
                return;
            }

            var response = new JObject { ["jsonrpc"] = "2.0", ["id"] = id };
            try
            {
                response["result"] = Invoke(message["method"].ToString(), message["params"]);
            }
            catch (Exception e)
            {
                var error = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
                Log.Warn($"JSON-RPC '{_name}' request '{message["method"]}' failed: {error.Message}");
                response["error"] = new JObject { ["code"] = e is MissingMethodException ? -32601 : -32603, ["message"] = error.Message };
            }

            if (id != null)
            {
                Send(response);
            }
        }

        private JToken Invoke(string name, JToken parameters)
        {
            var method = _service.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name && m.DeclaringType != typeof(object))
                ?? throw new MissingMethodException($"Method '{name}' not found");

            var arguments = method.GetParameters().Select((parameter, index) =>
            {
                var value = parameters is JArray list ? (index < list.Count ? list[index] : null) : parameters?[parameter.Name];
                if (value == null || value.Type == JTokenType.Null)
                {
                    return parameter.HasDefaultValue ? parameter.DefaultValue
                        : parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
                }
                return value.ToObject(parameter.ParameterType);
            }).ToArray();

            var result = method.Invoke(_service, arguments);
            return result == null ? JValue.CreateNull() : JToken.FromObject(result);
        }
    }
}
