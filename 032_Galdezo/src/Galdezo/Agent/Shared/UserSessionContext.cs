using Galdezo.Json;

namespace Galdezo.Agent.Shared;

/// <summary>
/// The user's logon session: session id, window station, user id (SID or uid), user name and language.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class UserSessionContext
{
    public UserSessionContext(int id, string? station, string? userId, string? userName, string? language)
    {
        ID = id;
        Station = station;
        UserID = userId;
        UserName = userName;
        Language = language;
    }

    [JsonProperty] public int ID { get; private set; }
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)] public string? Station { get; private set; }
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)] public string? UserID { get; private set; }
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)] public string? UserName { get; private set; }
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)] public string? Language { get; private set; }
}
