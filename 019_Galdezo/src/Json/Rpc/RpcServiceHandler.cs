/*
 * Maps RPC method names to methods of one service instance and invokes them for incoming requests.
 * The constructor reflects over the service type once and indexes each method carrying
 * RpcMethodAttribute by its RPC name. Invoker then looks up the requested name and converts the
 * JSON params into typed arguments. It records the calling client in the service's async-local
 * slot and runs the method between PreExecute and PostExecute. Methods returning Task are awaited,
 * and their Result is read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Galdezo.Json.Rpc
{
    internal sealed class RpcServiceHandler
    {
        private readonly RpcService Target;
        private readonly Dictionary<string, InvokeInfo> Services = new Dictionary<string, InvokeInfo>();

        internal RpcServiceHandler(RpcService service)
        {
            Target = service;
            ParseMethods();
        }

        private void ParseMethods()
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod;
            var methods = Target.GetType().GetMethods(flags);
            foreach (var method in methods)
            {
                var attribs = method.GetCustomAttributes(typeof(RpcMethodAttribute), true);
                if (attribs.Length > 0)
                {
                    var attrib = attribs[0] as RpcMethodAttribute;
                    // Without a custom name, everything up to the last dot is cut, so an
                    // explicitly implemented method named "IFoo.Run" registers as "Run".
                    var name = attrib.MethodName ?? method.Name.Remove(0, method.Name.LastIndexOf('.') + 1);
                    InvokeInfo info = new InvokeInfo() { Method = method };
                    var result = method.ReturnType;
                    // For Task<T> the Result property is cached so the value can be read after
                    // awaiting. A plain Task leaves TaskResult null, so the call yields null.
                    if (result.IsGenericType && result.GetGenericTypeDefinition() == typeof(Task<>))
                    {
                        info.Asynchron = true;
                        info.TaskResult = result.GetProperty("Result");
                    }
                    else if (result == typeof(Task))
                        info.Asynchron = true;
                    // A prefix "math" with name "Add" registers "math.Add". Dictionary.Add throws
                    // on a repeated key, so two methods mapping to the same name make the
                    // constructor fail.
                    Services.Add(attrib.Prefix != null ? attrib.Prefix + '.' + name : name, info);
                }
            }
        }

        private object[] InvokeArguments(MethodInfo method, RpcRequest request)
        {
            var parameters = method.GetParameters();
            // With no declared parameters or no params in the request, a null argument array goes
            // to Invoke.
            if (parameters.Length == 0 || request.Parameters == null)
                return null;
            object[] arguments = new object[parameters.Length];

            // invoke by positional arguments array
            if (request.Parameters is List<object> list)
            {
                // Positional items beyond the parameter count are ignored. For (int a, int b = 5)
                // and params [1], the arguments become {1, 5}.
                for (int i = 0; i < parameters.Length; i++)
                {
                    var parameter = parameters[i];
                    if (list.Count > i)
                        arguments[i] = JsonSerializer.FromJSON(parameter.ParameterType, list[i], RpcClient.JsonSerializerOptions);
                    else if (parameter.HasDefaultValue)
                        arguments[i] = parameter.DefaultValue;
                    else
                        throw new ArgumentException("Unable to find required parameter", parameter.Name);
                }
                return arguments;
            }
            // invoke by named arguments dictionary
            else if (request.Parameters is Dictionary<string, object> dict)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    var parameter = parameters[i];
                    // Names are matched exactly as declared, and keys naming no parameter are
                    // ignored.
                    if (dict.TryGetValue(parameter.Name, out object arg))
                        arguments[i] = JsonSerializer.FromJSON(parameter.ParameterType, arg, RpcClient.JsonSerializerOptions);
                    else if (parameter.HasDefaultValue)
                        arguments[i] = parameter.DefaultValue;
                    else
                        throw new ArgumentException("Unable to find required parameter", parameter.Name);
                }
                return arguments;
            }
            // Params that are neither a list nor a dictionary give no arguments.
            return null;
        }

        internal async Task<object> Invoker(RpcClient sender, RpcRequest request)
        {
            if (!Services.TryGetValue(request.Method, out var info))
                throw new RpcMethodNotFoundException(request.Method);

            object[] arguments = InvokeArguments(info.Method, request);

            // Lets RpcService.Remote return this sender for the rest of this call's async flow.
            RpcService.Async.Value = sender;

			// PreExecute runs outside the try, so if it throws, PostExecute is not called.
			Target.PreExecute(request.Method);
            try
            {
                if (info.Asynchron)
                {
                    var task = info.Method.Invoke(Target, arguments) as Task;
                    await task.ConfigureAwait(false);
                    return info.TaskResult?.GetValue(task);
                }
                return info.Method.Invoke(Target, arguments);
            }
            finally
            {
                // Runs whether the invoked method returns or throws.
                Target.PostExecute(request.Method);
            }
        }

        private sealed class InvokeInfo
        {
            public bool Asynchron;
            public MethodInfo Method;
            public PropertyInfo TaskResult;
        }
    }
}
