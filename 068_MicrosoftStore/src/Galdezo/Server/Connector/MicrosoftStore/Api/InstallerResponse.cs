/*
 * Installer descriptor; its Type is stored on AppDetailed and used to skip msixbundle search hits.
 */
using Galdezo.Json;

namespace Galdezo.Server.Connector.MicrosoftStore.Api
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public sealed class InstallerResponse
    {
        public string Type { get; set; }
    }
}
