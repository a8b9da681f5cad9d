using Galdezo.Json;

namespace Galdezo.Agent.Shared;

/// <summary>
/// A web session of the user host: its id and access token.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class WebSessionContext
{
    public WebSessionContext(Guid id, string? token)
    {
        ID = id;
        Token = token;
    }

    [JsonProperty] public Guid ID { get; private set; }
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)] public string? Token { get; private set; }
}
