using System;
using System.IO;
using System.Threading.Tasks;

namespace Galdezo.Rest
{
    /// <summary>
    /// An entity with a media stream, served raw on its $value segment.
    /// </summary>
    public interface IRestStreamProvider
    {
        string ContentType { get; }

        string FileName { get; }

        DateTime LastModified { get; }

        long Length { get; }

        bool AllowCompression { get; }

        bool PreventCaching { get; }

        bool IsInline(RestRequestContext request);

        Stream GetStream(RestRequestContext request);
    }

    public interface IRestStreamProviderAsync : IRestStreamProvider
    {
        Task<Stream> GetStreamAsync(RestRequestContext request);
    }
}
