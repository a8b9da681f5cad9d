/*
 * Writes one registry value described by the action's data, expanding variables in its key, name
 * and value before calling RegistryHelper.SetValue. Create yields exactly one handler per action.
 * For user-context actions that handler runs in device context and passes the key through
 * ReplaceUserHive with the session's user ID. Otherwise it runs in the action's own context.
 */
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Registry.Win.Actions;


[SupportedOSPlatform("windows")]
public sealed class RegValueSet : ActionHandler<RegValueSet.Data>
{
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        switch (context.Action.Context)
        {
            // User actions are carried out under the device context, so the key must be mapped to
            // the session user's hive first; with no user session, the user ID passed is null.
            case ActionContext.User:

                yield return new ActionContextHandler(ActionContext.Device, static context =>
                {
                    RegistryHelper.SetValue(
                        RegistryHelper.ReplaceUserHive(context.Variables.Parse(context, context.Data.Key)!, context.Environment.UserSession?.UserID),
                        context.Variables.Parse(context, context.Data.Name)!,
                        context.Variables.Parse(context.Data.Value)!,
                        context.Data.Type,
                        context.Data.Architecture
                    );
                });

                break;

            default:

                yield return new ActionContextHandler(context.Action.Context, static context =>
                {
                    RegistryHelper.SetValue(
                        context.Variables.Parse(context, context.Data.Key)!,
                        context.Variables.Parse(context, context.Data.Name)!,
                        context.Variables.Parse(context, context.Data.Value)!,
                        context.Data.Type,
                        context.Data.Architecture
                    );
                });

                break;
        }
    }

    
    public sealed class Data : ContextData
    {
        public string Key { get; init; } = null!;
        public string Name { get; init; } = null!;
        public string Value { get; init; } = null!;
        /// <summary>
        /// When the action data gives no type, the value is written as REG_SZ.
        /// </summary>
        public RegValueType Type { get; init; } = RegValueType.REG_SZ;
        public RegistryHelper.RegistryArchitecture Architecture { get; init; }
    }
}
