/*
 * Wraps a caller-supplied stream and modification time as a read-only REST resource that the
 * server streams back inline, with compression allowed and caching prevented. It has no ID and no
 * annotations, and its Set, Patch and Delete members throw NotSupportedException.
 */
namespace Galdezo.Server.BLL
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.IO;
    using Galdezo.Rest;

    [RestResource]
    public class SystemUpdateEulaProvider : IRestEntity, IRestStreamProvider
    {
        /// <summary>
        /// The stream is not copied: every GetStream call returns this same instance, so its read
        /// position carries over between calls.
        /// </summary>
        private readonly Stream stream;

        string IRestEntity.ID => null;

        public string ContentType => kv.elr("", 59575);

        public string FileName => kv.elr("", 61259);

        public DateTime LastModified { get; }

        /// <summary>
        /// Reads stream.Length on each access, so a stream that cannot report its length throws
        /// here.
        /// </summary>
        public long Length => stream.Length;

        bool IRestStreamProvider.AllowCompression => true;

        bool IRestStreamProvider.PreventCaching => true;

        /// <summary>
        /// Internal, so instances can only be created inside this assembly.
        /// </summary>
        internal SystemUpdateEulaProvider(Stream stream, DateTime lastModified)
        {
            this.stream = stream;
            LastModified = lastModified;
        }

        public Stream GetStream(RestRequestContext request)
        {
            return stream;
        }

        public bool IsInline(RestRequestContext request)
        {
            return true;
        }

        IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request)
        {
            yield break;
        }

        void IRestEntity.Set(RestRequestContext request, string segment, IRestEntity entity)
        {
            throw new NotSupportedException();
        }

        IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input)
        {
            throw new NotSupportedException();
        }

        void IRestEntity.Delete(RestRequestContext request)
        {
            throw new NotSupportedException();
        }
    }
}
