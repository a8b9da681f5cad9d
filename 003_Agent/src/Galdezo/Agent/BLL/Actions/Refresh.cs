/*
 * Refreshes the device's zone as a device-scoped action. The force flag in the action data selects
 * the refresh trigger. The request goes through the web action list when that channel accepts it,
 * and otherwise straight to the zone.
 */
using Galdezo.Agent.Shared;
using Galdezo.Logger;
using System.Collections.Generic;


namespace Galdezo.Agent.BLL.Actions
{
    public sealed class Refresh : ActionHandler<Refresh.Data>
    {
        public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
        {
            yield return new ActionContextHandler(ActionContext.Device, ApplyRefresh);
        }

        private static void ApplyRefresh(ActionExecuteContext context)
        {
            var force = context.Data.Event;

            // A forced refresh is not allowed at agent startup, so it is downgraded to a passive
            // refresh and a warning is logged.
            if(context.Event == TriggerEvent.AgentStartup && force == true)
            {
                LogManager.Write(LogLevel.Warning, "This action is a runtime action, and cannot be executed on an service scope, this action will be executed passively.");
                force = false;
            }

#pragma warning disable CS0618
            if (context.WebActions.IsSupported(nameof(Refresh)))
            {
                context.WebActions.Add(new WebAction
                {
                    [WebActions.nameKey] = nameof(Refresh),
                    [nameof(Data.Type)] = context.Data.Type.ToString(),
                    [nameof(Data.Event)] = force
                });
            }
            else
            {
                var ctx = EnvironmentContextToken.Get(context);
                // A forced refresh passes AgentStartup as the trigger; an unforced one passes
                // None.
                ctx.Zone.Refresh(ctx, context.Data.Type, force == true ? TriggerEvent.AgentStartup : TriggerEvent.None);
            }
#pragma warning restore CS0618
        }

        public sealed class Data : ContextData
        {
            /// <summary>
            /// By default the refresh type is TryFullRefresh and the refresh is not forced.
            /// </summary>
            public ZoneRefreshType Type { get; init; } = ZoneRefreshType.TryFullRefresh;

            public bool Event { get; init; } = false;
        }
    }
}
