/*
 * Identifies the local process behind an incoming HTTP request and accepts it only if it passes a
 * chain of checks. In order: the request must be local, the identify header must start with
 * "worker/", the type header must be "http" or "https" ignoring case, the TCP port owner must
 * resolve to a positive process id, and that process's context must be flagged Trusted. Any failed
 * check throws RestAccessDeniedException. The process handle is disposed once its context is
 * built.
 */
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

            string agentIdentify = context.Request.Headers["Galdezo-Agent-Identify"];
            if (string.IsNullOrEmpty(agentIdentify) || !agentIdentify.StartsWith("worker/"))
            {
                throw new RestAccessDeniedException("Agent identify mismatch.");
            }
            string agentType = context.Request.Headers["Galdezo-Agent-Type"];
            if (string.IsNullOrEmpty(agentType) || !UriSchemeBrowserWhitelist.Contains(agentType))
            {
                throw new RestAccessDeniedException("Agent session type mismatch.");
            }
            int? processId = TcpPortOwnerLookup.GetOwningProcessId(context.Request.RemoteEndPoint);
            if (processId == null || processId <= 0)
            {
                throw new RestAccessDeniedException("Failed to retrieve client process id.");
            }
            using (Process process = Process.GetProcessById(processId.Value))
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
