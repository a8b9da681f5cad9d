using System;
using System.Collections.Generic;
using System.Diagnostics;
using Galdezo.Agent.Shared;
using Galdezo.Rest;
using Galdezo.WebServer;

namespace Galdezo.Agent.BLL
{
    internal static class ProcessAuthorization
    {
        private static readonly HashSet<string> UriSchemeBrowserWhitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "https",
            "http"
        };

        internal static ProcessContext GetCallerProcess(HttpContext context)
        {
            if (!context.Request.IsLocal)
            {
                throw new RestAccessDeniedException();
            }

            string text = context.Request.Headers["Galdezo-Agent-Identify"];
            if (string.IsNullOrEmpty(text) || !text.StartsWith("worker/"))
            {
                throw new RestAccessDeniedException("Agent identify mismatch.");
            }
            string text2 = context.Request.Headers["Galdezo-Agent-Type"];
            if (string.IsNullOrEmpty(text2) || !UriSchemeBrowserWhitelist.Contains(text2))
            {
                throw new RestAccessDeniedException("Agent session type mismatch.");
            }
            int? num = TcpPortOwnerLookup.GetOwningProcessId(context.Request.RemoteEndPoint);
            if (num == null || num <= 0)
            {
                throw new RestAccessDeniedException("Failed to retrieve client process id.");
            }
            using (Process process = Process.GetProcessById(num.Value))
            {
                ProcessContext processContext = EnvironmentContextToken.CreateProcessContext(process);
                if (!processContext.Trusted)
                {
                    throw new RestAccessDeniedException("User process is untrusted.");
                }
                return processContext;
            }
        }
    }
}
