/*
 * Wraps an already-open stream and file name as connector content.
 */
using System.IO;

internal sealed class StreamBackedContent : Galdezo.Server.Connector.Content
{
    private readonly System.IO.Stream _stream;

    internal StreamBackedContent(System.IO.Stream stream, string fileName)
    {
        _stream = stream;
        Filename = fileName;
    }

    /// <summary>
    /// Returns the stored stream itself on every call, ignoring context.
    /// </summary>
    public override Stream GetStream(Galdezo.Server.Connector.ConnectorContext context)
    {
        return _stream;
    }
}
