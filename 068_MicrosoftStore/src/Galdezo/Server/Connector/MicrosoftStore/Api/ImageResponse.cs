/*
 * One image entry from a search or detail response; ResolveImage picks among these by ImageType
 * and the Height to Width ratio.
 */
using Galdezo.Json;

namespace Galdezo.Server.Connector.MicrosoftStore.Api
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public sealed class ImageResponse
    {
        public string ImageType { get; set; }
        public string Url { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string ImagePositionInfo { get; set; }
    }
}
