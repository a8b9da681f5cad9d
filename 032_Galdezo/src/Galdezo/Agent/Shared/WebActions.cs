using Galdezo.Json;

namespace Galdezo.Agent.Shared;

/// <summary>
/// One action for the web view to run, e.g. { "Action": "OpenUrl", "Url": ... }.
/// </summary>
public sealed class WebAction : Dictionary<string, object?>
{
}

/// <summary>
/// The actions the calling web view supports, and those that actions handed to it to run instead of
/// running them on the device.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebActions
{
    /// <summary>
    /// Key of a <see cref="WebAction"/> that holds the action's name.
    /// </summary>
    public const string nameKey = "Action";

    [JsonProperty]
    private readonly HashSet<string> supported = new(StringComparer.OrdinalIgnoreCase);

    [JsonProperty]
    private readonly List<WebAction> actions = new();

    public WebActions()
    {
    }

    public WebActions(IEnumerable<string>? supported)
    {
        if (supported != null)
            this.supported.UnionWith(supported);
    }

    public bool IsSupported(string name) => supported.Contains(name);

    public void Add(WebAction action)
    {
        lock (actions)
            actions.Add(action);
    }

    /// <summary>
    /// Takes on the actions another set (e.g. a user host's result) collected.
    /// </summary>
    public void Update(WebActions? other)
    {
        if (other == null || other == this)
            return;

        List<WebAction> added;
        lock (other.actions)
            added = new List<WebAction>(other.actions);
        lock (actions)
            actions.AddRange(added);
    }

    public Dictionary<string, object> List()
    {
        lock (actions)
            return new Dictionary<string, object>
            {
                ["supported"] = new List<string>(supported),
                ["actions"] = new List<WebAction>(actions)
            };
    }
}
