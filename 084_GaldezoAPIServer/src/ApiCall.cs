using System;
using System.IO;
using Galdezo.API.Common;

namespace Galdezo.API.Server
{
    // The calls of this client under the several names its classes use; each hands on to ZoneInfo,
    // which sends the request to a reachable server of the zone and reads the response.
    internal static class ApiCall
    {
        internal static ResponseBase Request(ApiContext context, string function, object request, Type responseType, int? timeout)
            => ZoneInfo.SendRequest(context, function, request, responseType, timeout);
        internal static ResponseBase Invoke(ApiContext context, string function, object request, Type responseType, int? timeout)
            => ZoneInfo.SendRequest(context, function, request, responseType, timeout);
        internal static ResponseBase Execute(ApiContext context, string function, object request, Type responseType, int? timeout)
            => ZoneInfo.SendRequest(context, function, request, responseType, timeout);
        internal static void Execute(ApiContext context, string function, object request, int? timeout)
            => ZoneInfo.SendRequest(context, function, request, timeout);
        internal static void Send(ApiContext context, string function, object request, int? timeout)
            => ZoneInfo.SendRequest(context, function, request, timeout);
    }

    internal static class ApiClient
    {
        internal static ResponseBase Call(ApiContext context, string function, object request, Type responseType, int? timeout)
            => ZoneInfo.SendRequest(context, function, request, responseType, timeout);
        internal static void Send(ApiContext context, string function, object request, int? timeout)
            => ZoneInfo.SendRequest(context, function, request, timeout);
    }

    internal static class Rpc
    {
        internal static ResponseBase Call(ApiContext context, string function, object request, Type responseType, int? timeout)
            => ZoneInfo.SendRequest(context, function, request, responseType, timeout);
        internal static void Execute(ApiContext context, string function, object request, int? timeout)
            => ZoneInfo.SendRequest(context, function, request, timeout);
    }

    internal static class ApiRequest
    {
        internal static ResponseBase Call(ApiContext context, string function, object request, Type responseType)
            => ZoneInfo.SendRequest(context, function, request, responseType, null);
        internal static void Send(ApiContext context, string function, object request)
            => ZoneInfo.SendRequest(context, function, request, null);
    }

    internal static class Invoker
    {
        internal static ResponseBase Send(ApiContext context, string function, object request, Type responseType)
            => ZoneInfo.SendRequest(context, function, request, responseType, null);
        internal static void Send(ApiContext context, string function, object request)
            => ZoneInfo.SendRequest(context, function, request, null);
    }

    internal static class Connection
    {
        internal static T Send<T>(ApiContext context, string function, object request = null) where T : ResponseBase
            => (T)ZoneInfo.SendRequest(context, function, request, typeof(T), null);
        internal static void Send(ApiContext context, string function, object request)
            => ZoneInfo.SendRequest(context, function, request, null);
    }

    // Calls named by their request type alone: Category.AddRequest is sent to "Category/Add".
    internal static class Method
    {
        internal static void Call(ApiContext context, RequestBase request)
            => ZoneInfo.SendRequest(context, Function(request.GetType()), request, null);

        internal static string Function(Type requestType)
        {
            string function = requestType.Name.EndsWith("Request") ? requestType.Name.Substring(0, requestType.Name.Length - 7) : requestType.Name;
            for (Type type = requestType.DeclaringType; type != null; type = type.DeclaringType)
                function = type.Name + "/" + function;
            return function;
        }
    }

    internal static class Method<T> where T : ResponseBase
    {
        internal static T Call(ApiContext context, RequestBase request)
            => (T)ZoneInfo.SendRequest(context, Method.Function(request.GetType()), request, typeof(T), null);
    }

    public static partial class Entity
    {
        private static ResponseBase APIRequest(ApiContext context, string function, object request, Type responseType)
            => ZoneInfo.SendRequest(context, function, request, responseType, null);
        private static void APIRequest(ApiContext context, string function, object request)
            => ZoneInfo.SendRequest(context, function, request, null);
    }

    internal static class ApiContextCalls
    {
        extension(ApiContext context)
        {
            internal ApiContext manager => context;
        }

        internal static T Execute<T>(this ApiContext context, string function, object request) where T : ResponseBase
            => (T)ZoneInfo.SendRequest(context, function, request, typeof(T), null);
        internal static void Execute(this ApiContext context, string function, object request)
            => ZoneInfo.SendRequest(context, function, request, null);
        internal static ResponseBase Execute(this ApiContext context, string function, object request, Type responseType)
            => ZoneInfo.SendRequest(context, function, request, responseType, null);
        internal static ResponseBase API(this ApiContext context, string function, object request, Type responseType)
            => ZoneInfo.SendRequest(context, function, request, responseType, null);
        internal static void API(this ApiContext context, string function, object request)
            => ZoneInfo.SendRequest(context, function, request, null);
        internal static T call<T>(this ApiContext context, string function, object request) where T : ResponseBase
            => (T)ZoneInfo.SendRequest(context, function, request, typeof(T), null);
        internal static void call(this ApiContext context, string function, object request)
            => ZoneInfo.SendRequest(context, function, request, null);
        internal static T Process<T>(this ApiContext context, string function, object request) where T : ResponseBase
            => (T)ZoneInfo.SendRequest(context, function, request, typeof(T), null);
        internal static void Process(this ApiContext context, string function, object request)
            => ZoneInfo.SendRequest(context, function, request, null);
        internal static TResponse Request<TRequest, TResponse>(this ApiContext context, string function, TRequest request) where TResponse : ResponseBase
            => (TResponse)ZoneInfo.SendRequest(context, function, request, typeof(TResponse), null);
        internal static void Request(this ApiContext context, string function, object request)
            => ZoneInfo.SendRequest(context, function, request, null);
        internal static Stream Download(this ApiContext context, string function, out string filename, out long length)
            => ZoneInfo.SendGetRequest(context, function, out filename, out length);
        internal static Stream Upload(this ApiContext context, string function, Stream input, string file, int timeout)
            => ZoneInfo.SendRequest(context, function, input, file, timeout);
    }

    internal static class ApiMethods
    {
        internal const string SERVER_CONTENT_STATUS = "server/content/status";
        internal const string SERVER_CONTENT_VERIFY = "server/content/verify";
        internal const string SERVER_GET = "server/get";
        internal const string SERVER_LIST = "server/list";
        internal const string SERVER_REMOVE = "server/remove";
        internal const string SYSTEMCONFIG_LIST = "systemconfig/list";
        internal const string SYSTEMCONFIG_SET = "systemconfig/set";
        internal const string SYSTEMCONFIG_UNSET = "systemconfig/unset";
        internal const string TASK_ADD = "task/add";
        internal const string TASK_GET = "task/get";
        internal const string TASK_LIST = "task/list";
        internal const string TASK_MODIFY = "task/modify";
        internal const string TASK_REMOVE = "task/remove";
        internal const string TASK_START = "task/start";
        internal const string TASK_ENTRY_CANCEL = "task/entry/cancel";
        internal const string TASK_ENTRY_GET = "task/entry/get";
        internal const string TASK_ENTRY_LIST = "task/entry/list";
        internal const string TASK_ENTRY_PROGRESS = "task/entry/progress";
    }

    // Hidden strings: each helper hands its string on as it is.
    internal static class Strings
    {
        internal static string Get(string value, int key) => value;
    }

    internal static class StringResources
    {
        internal static string Get(string value, int key) => value;
    }

    internal static class StringTable
    {
        internal static string Get(string value, int key) => value;
    }
}
