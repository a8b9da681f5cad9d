/*
 * Wraps the server's content endpoints. Downloads go through ServerZone.Download with a path built
 * from a fixed route and an id. Uploads go through ServerZone.OpenStream, and its JSON reply is
 * read into AddResponse. GetUI passes false as the last Download argument, while Action and Get
 * pass true; Action and Get build the same path from their id.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galdezo.API.Server.V2
{
    public static class Content
    {
        public static DownloadResponse GetUI(ApiContext context, DateTime? lastModified = null)
        {
            return ServerZone.Download(context, "Content/Client", lastModified, false);
        }

        public static DownloadResponse Action(ApiContext context, Guid actionId)
        {
            return ServerZone.Download(context, "Content?id=" + actionId.ToString(), null, true);
        }

        /// <summary>
        /// Returns the id of the first content item in the reply. With size null the path is just
        /// "Content?", and with size 5 it is "Content?size=5".
        /// </summary>
        public static Guid Add(ApiContext context, string file, Stream input, int? size = null)
        {
            using (Stream responseStream = ServerZone.OpenStream(context, "Content?" + (size == null ? "" : "size=" + size.ToString()), input, file, 28800000, false))
            {
                AddResponse response = JsonSerializer.FromStream<AddResponse>(responseStream);

                // A fault in the reply comes first and is rethrown as a FaultException with its
                // code and message; a null reply or an empty content list ends in UnexpectedError
                // instead.
                if (response != null && response.fault != null)
                    throw new FaultException(response.fault.code, response.fault.message);

                return response != null && response.content.Count > 0 ? response.content[0].contentId : throw new FaultException(FaultCode.UnexpectedError, "A new content id could not be lcaated after save");
            }
        }

        public static DownloadResponse Get(ApiContext context, Guid contentId)
        {
            return ServerZone.Download(context, "Content?id=" + contentId.ToString(), null, true);
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddResponseItem : ResponseBase
        {
            [JsonProperty]
            public Guid contentId;
            [JsonProperty]
            public string name;
            [JsonProperty]
            public string filename;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddResponse : ResponseBase
        {
            [JsonProperty]
            public Guid? contentId;
            /// <summary>
            /// Starts as an empty list; Add reads content[0] only when Count is above zero.
            /// </summary>
            [JsonProperty]
            public List<AddResponseItem> content = new List<AddResponseItem>();
        }
    }
}
