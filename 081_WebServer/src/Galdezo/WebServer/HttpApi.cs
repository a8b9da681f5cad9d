using System;
using System.Runtime.InteropServices;

namespace Galdezo.WebServer
{
    /// <summary>
    ///   http.sys request queue declarations (httpapi.dll, Windows only).
    /// </summary>
    internal static class HttpApi
    {
        internal enum ServerProperty
        {
            HttpServerAuthenticationProperty,
            HttpServerLoggingProperty,
            HttpServerQosProperty,
            HttpServerTimeoutsProperty,
            HttpServerQueueLengthProperty,
            HttpServerStateProperty,
            HttpServer503VerbosityProperty,
        }

        [DllImport("httpapi.dll")]
        internal static extern uint HttpSetRequestQueueProperty(IntPtr requestQueueHandle, int property, IntPtr propertyInformation, int propertyInformationLength, int reserved1, IntPtr reserved2);
    }
}
