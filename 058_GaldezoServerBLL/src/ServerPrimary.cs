/*
 * A server that exposes its task list and content status through REST, both looked up by the
 * server's own id, and schedules reloads as ReloadServer tasks.
 */
using System;
using Galdezo.Common;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;

#pragma warning disable 1591 // warning CS1591: Missing XML comment for publicly visible type or member

namespace Galdezo.Server.BLL
{
    public class ServerPrimary : Server
    {
        [RestProperty]
        public ServerTasks Tasks => ServerTasks.Instance(data.ID);

        public ServerPrimary(DAL.Server data) : base(data)
        {}

        [RestOperation(Type = RestOperationKind.Function)]
        public override ServerContentSummary GetContentStatus(RestRequestContext request)
        {
            return new ServerContentSummary(ContentStates.Status(data.ID));
        }

        internal override Task TriggerTaskReload(EnvironmentContext context, bool flushCache = false, bool primaryReload = false)
        {
            // Both flags are passed through unchanged, and the created task is returned to the
            // caller.
            return TaskHandlers.ReloadServer.Create(context, this, flushCache, primaryReload);
        }
    }
}
