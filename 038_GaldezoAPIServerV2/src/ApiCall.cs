using System;
using System.Reflection;

namespace Galdezo.API.Server.V2
{
    // The calls of this client under the several names its classes use; each hands on to ServerZone,
    // which sends the request to a reachable server of the zone and reads the response.
    internal static class ApiCall
    {
        internal static ResponseBase Invoke(ApiContext context, string function, object request, Type responseType, int? timeout, bool allowNotModified)
            => ServerZone.SendAndParse(context, function, request, responseType, timeout, allowNotModified);
        internal static void Execute(ApiContext context, string function, object request, int? timeout)
            => ServerZone.Send(context, function, request, timeout);
    }

    internal static class ApiExecutor
    {
        internal static ResponseBase Execute(ApiContext context, string function, object request, Type responseType, int? timeout, bool allowNotModified)
            => ServerZone.SendAndParse(context, function, request, responseType, timeout, allowNotModified);
        internal static void ExecuteVoid(ApiContext context, string function, object request, int? timeout)
            => ServerZone.Send(context, function, request, timeout);
    }

    internal static class api
    {
        internal static ResponseBase Call(ApiContext context, string function, object request, Type responseType)
            => ServerZone.SendAndParse(context, function, request, responseType);
        internal static void Call(ApiContext context, string function, object request)
            => ServerZone.Send(context, function, request);
    }

    // Calls named by the API method that makes them: Event.Add is sent to "event/add".
    internal static class ApiBase
    {
        internal static ResponseBase InvokeApiRequest(ApiContext context, MethodBase method, object request, Type responseType)
            => ServerZone.SendAndParse(context, Function(method), request, responseType);
        internal static void InvokeApiRequest(ApiContext context, MethodBase method, object request)
            => ServerZone.Send(context, Function(method), request);

        private static string Function(MethodBase method)
            => method.DeclaringType.Name.ToLowerInvariant() + "/" + method.Name.ToLowerInvariant();
    }

    internal static class ApiContextCalls
    {
        internal static TResponse Invoke<TRequest, TResponse>(this ApiContext context, string function, TRequest request) where TResponse : ResponseBase
            => (TResponse)ServerZone.SendAndParse(context, function, request, typeof(TResponse));
        internal static TResponse Invoke<TResponse>(this ApiContext context, string function, object request) where TResponse : ResponseBase
            => (TResponse)ServerZone.SendAndParse(context, function, request, typeof(TResponse));
        internal static void Invoke(this ApiContext context, string function, object request)
            => ServerZone.Send(context, function, request);
        internal static ResponseBase request(this ApiContext context, string function, object request, Type responseType)
            => ServerZone.SendAndParse(context, function, request, responseType);
        internal static void request(this ApiContext context, string function, object request)
            => ServerZone.Send(context, function, request);
        // The function name is a hidden string: it is handed on as it is.
        internal static ResponseBase MakeRequest(this ApiContext context, string function, int key, object request, Type responseType)
            => ServerZone.SendAndParse(context, function, request, responseType);
        internal static void MakeRequest(this ApiContext context, string function, int key, object request)
            => ServerZone.Send(context, function, request);
    }
}
