/*
 * Base for handlers built from a stored trigger record: subclasses supply a name and Execute,
 * while event type, order and data are read from the record each time they are asked for.
 */
using Galdezo.Agent.BLL;
using Galdezo.Agent.Shared;
using Trigger = Galdezo.Agent.DAL.Trigger;
using EntityRef = Galdezo.Agent.BLL.EntityRef;

internal abstract class TriggerHandler(Trigger trigger)
{
    protected readonly Trigger trigger = trigger;
    private readonly EntityRef entity = new EntityRef(trigger.Entity);

    internal abstract string HandlerName { get; }

    internal EntityRef Entity => entity;
    internal TriggerEvent EventType => (TriggerEvent) trigger.Type;
    internal int Order => trigger.Order;
    internal Dictionary<string, object?> Data => trigger.Data;

    internal abstract void Execute(EnvironmentContextToken context);
}
