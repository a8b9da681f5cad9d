using System.IO;
using Galdezo.Server.Connector;

/// <summary>
/// A content item of a connector that the primary server may fetch from this satellite over the Tmb link,
/// by the ID ChannelRegistry gave it.
/// </summary>
internal class ContentRequest
{
    private readonly ZonedConnectorContext context;
    private readonly Content content;

    internal ContentRequest(ZonedConnectorContext context, Content content)
    {
        this.context = context;
        this.content = content;
    }

    internal Stream GetStream()
    {
        return content.GetStream(context);
    }
}
