using Galdezo.Json;

namespace Galdezo.Agent.Shared;

/// <summary>
/// The zone an environment runs in: its id and address.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class ZoneContext
{
    public ZoneContext(Guid id, Uri uri)
    {
        ID = id;
        Uri = uri;
    }

    [JsonProperty] public Guid ID { get; private set; }
    [JsonProperty] public Uri Uri { get; private set; }
}
