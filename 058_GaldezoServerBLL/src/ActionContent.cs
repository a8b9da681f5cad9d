/*
 * Exposes an already opened stream as a REST entity, which a client downloads or views inline.
 * Everything except the stream is fixed when the object is constructed. GetStream hands back that
 * same stream on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class ActionContent:IRestEntity, IRestStreamProvider
    {
        /// <summary>
        /// The caller's stream reference is stored as is. Each request reads from its current
        /// position, so a stream that has already been read from yields only the rest of its data.
        /// </summary>
        private readonly Stream data;
        private readonly bool inline;

        public string ContentType { get; }
        public string FileName { get; }
        public DateTime LastModified { get; }
        public long Length { get; }

        /// <summary>
        /// The file name serves as the entity ID, so two contents with the same name share an ID.
        /// </summary>
        string IRestEntity.ID => FileName;

        bool IRestStreamProvider.AllowCompression => true;
        bool IRestStreamProvider.PreventCaching => true;

        public Stream GetStream(RestRequestContext request)
        {
            return data;
        }
        public bool IsInline(RestRequestContext request)
        {
            return inline;
        }

        IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request)
        {
            yield break;
        }
        void IRestEntity.Set(RestRequestContext request, string segment, IRestEntity entity)
        {
            throw new NotImplementedException();
        }
        IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input)
        {
            throw new NotImplementedException();
        }
        void IRestEntity.Delete(RestRequestContext request)
        {
            throw new NotImplementedException();
        }

        public ActionContent(Stream data, string contentType, string filename, DateTime lastModified, bool inline)
        {
            this.data = data;
            this.inline = inline;

            ContentType = contentType;
            FileName = filename;
            LastModified = lastModified;
            // Length is read once, here. A stream that cannot report its length throws
            // NotSupportedException at construction, and a null stream throws
            // NullReferenceException.
            Length = data.Length;
        }
    }
}
