using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public sealed class IdentityRef
    {
        [JsonProperty] public string ID { get; private set; }
        [JsonProperty] public string Name { get; private set; }
        [JsonProperty] public string DisplayName { get; private set; }
        [JsonProperty] public string Mail { get; private set; }
        public IdentityRef(string id, string name, string displayName, string mail)
        {
            this.ID = id;
            this.Name = name;
            this.DisplayName = displayName;
            this.Mail = mail;
        }
    }
}
