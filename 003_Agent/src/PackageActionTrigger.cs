/*
 * Trigger handler that starts a task on the package whose ID is the trigger's entity ID, within
 * the executing context's zone. Its stage, action set and collection come from the trigger's JSON
 * data, which is read once in the constructor, with defaults for missing values.
 */
using System;
using System.Runtime.CompilerServices;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Config;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Json;
using Galdezo.WebServer;
using Package = Galdezo.Agent.BLL.Package;

/// <summary>
/// Business logic trigger.
/// </summary>
internal sealed class PackageActionTrigger : TriggerHandler
{
    private static readonly JsonObjectContract SerializerJsonObjectContract = new JsonObjectContract()
    {
        MemberSerialization = MemberSerialization.OptOut,
        DictionaryFormat = DictionaryFormat.Auto
    };

    /// <summary>
    /// Keys missing from the data keep the defaults Launch and Production, and the collection stays
    /// null.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    private sealed class Config
    {
        [JsonProperty(Name = "collection")]
        internal String Collection { get; private set; }
        [JsonProperty(Name = "actionSet")]
        internal ActionSetType Type { get; private set; } = ActionSetType.Launch;
        [JsonProperty(Name = "stage")]
        internal ExecuteContextStage Stage { get; private set; } = ExecuteContextStage.Production;
    }

    private readonly PackageActionTrigger.Config config;

    /// <summary>
    /// Gives for example "Launch:" followed by the entity id; with no entity, the part after the
    /// colon is empty.
    /// </summary>
    internal override string HandlerName { get { return $"{config.Type}:{Entity?.ID}"; } }
    internal ExecuteContextStage ExecuteStage { get { return config.Stage; } }
    internal String CollectionName { get { return config.Collection; } }

    /// <summary>
    /// Constructor
    /// </summary>
    internal PackageActionTrigger(Galdezo.Agent.DAL.Trigger data) : base(data)
    {
        // A null deserialization result falls back to a Config that holds only the defaults.
        this.config = JsonSerializer.FromJSON<Config>(data.Data, SerializerJsonObjectContract) ?? new Config();
    }

    /// <summary>
    /// Execute trigger action.
    /// </summary>
    internal override void Execute(EnvironmentContextToken context)
    {
        // The ExecuteContext is built with the Production stage, while config.Stage is passed to
        // StartTask separately.
        Package package = context.Zone.PackageSet.Get(Entity.ID);
        package.StartTask(new ExecuteContext(context, null, null, false, ExecuteContextStage.Production, null, EventType), config.Stage, config.Type, config.Collection, true);
    }
}
