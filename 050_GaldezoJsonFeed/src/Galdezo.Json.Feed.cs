using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Galdezo.Json.Feed {
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class JsonFeed {
        [JsonProperty(Name = "version", Required = true)]
        public string Version { get; private set; }

        [JsonProperty(Name = "title", Required = true)]
        public string Title { get; private set; }

        [JsonProperty(Name = "home_page_url")]
        public string HomePageURL { get; private set; }

        [JsonProperty(Name = "feed_url")]
        public string FeedURL { get; private set; }

        [JsonProperty(Name = "description")]
        public string Description { get; private set; }

        [JsonProperty(Name = "user_comment")]
        private string UserComment { get; set; }

        [JsonProperty(Name = "next_url")]
        public string NextURL { get; private set; }

        [JsonProperty(Name = "icon")]
        public string Icon { get; private set; }

        [JsonProperty(Name = "favicon")]
        public string FavIcon { get; private set; }

        [JsonProperty(Name = "author")]
        public JsonFeedAuthor Author { get; private set; }

        /// <summary>
        /// 	Whether or not this feed is expired
        /// </summary>
        [JsonProperty(Name = "expired")]
        public bool Expired { get; private set; }

        /// <summary>
        /// 	A list of any PubSubHubhub hubs to publish to.
        /// </summary>
        [JsonProperty(Name = "hubs")]
        public IEnumerable<JsonFeedHub> Hubs { get; private set; } = new List<JsonFeedHub>();

        /// <summary>
        /// 	A list of all items in this feed. Apps may pick whichever of these to display as appropriate. The list may be in any order.
        /// </summary>
        [JsonProperty(Name = "items")]
        public IEnumerable<JsonFeedItem> Items { get; private set; } = new List<JsonFeedItem>();

        /// <summary>
        /// 	Custom properties.
        /// </summary>
        [JsonProperty(Custom = true)]
        public Dictionary<string, object> Custom { get; private set; } = new Dictionary<string, object>();

        private JsonFeed() { }

        public static JsonFeed Load(Uri address) {
            using (WebClient wc = new WebClient())
                return Load(wc.OpenRead(address));
        }

        public static JsonFeed Load(Stream stream) {
            return JsonSerializer.FromStream<JsonFeed>(stream);
        }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class JsonFeedAttachment {
        /// <summary>
        /// 	Specifies the location of the attached file, such as an MP3, M4A, or OGG file for a podcast feed.
        /// </summary>
        [JsonProperty(Name = "url", Required = true)]
        public string URL { get; private set; }

        /// <summary>
        /// Specifies the type of the file.
        /// </summary>
        [JsonProperty(Name = "mime_type")]
        public string MimeType { get; private set; }

        /// <summary>
        /// Specifies an optional title for this attachment. Can be used for titling podcast chapter segments, for example.
        /// </summary>
        [JsonProperty(Name = "title")]
        public string Title { get; private set; }

        /// <summary>
        /// 	Specifies how large the file is.
        /// </summary>
        [JsonProperty(Name = "size_in_bytes")]
        public long? Size { get; private set; }

        /// <summary>
        /// Specifies how long the attachment takes to play or present in seconds.
        /// </summary>
        [JsonProperty(Name = "duration_in_seconds")]
        public long? Duration { get; private set; }

        /// <summary>
        /// 	Custom properties.
        /// </summary>
        [JsonProperty(Custom = true)]
        public Dictionary<string, object> Custom { get; private set; } = new Dictionary<string, object>();

    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class JsonFeedAuthor {
        /// <summary>
        /// Specifies the name of the author.
        /// </summary>
        [JsonProperty(Name = "name")]
        public string Name { get; private set; }

        /// <summary>
        /// Specifies a link to more information about the author.
        /// </summary>
        [JsonProperty(Name = "url")]
        public string URL { get; private set; }

        /// <summary>
        /// Specifies the URL for an image representing the author.
        /// </summary>
        [JsonProperty(Name = "avatar")]
        public string Avatar { get; private set; }

        /// <summary>
        /// 	Custom properties.
        /// </summary>
        [JsonProperty(Custom = true)]
        public Dictionary<string, object> Custom { get; private set; } = new Dictionary<string, object>();
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class JsonFeedHub {
        /// <summary>
        /// 	Specifies the type of the Hub. Currently the only known Hub type is pubsubhubhub.
        /// </summary>
        [JsonProperty(Name = "type", Required = true)]
        public string Type { get; private set; }

        /// <summary>
        /// 	Specifies the URL of the Hub.
        /// </summary>
        [JsonProperty(Name = "url", Required = true)]
        public string URL { get; private set; }

        /// <summary>
        /// 	Custom properties.
        /// </summary>
        [JsonProperty(Custom = true)]
        public Dictionary<string, object> Custom { get; private set; } = new Dictionary<string, object>();
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class JsonFeedItem {
        /// <summary>
        /// Specifies a string that provides a unique ID used for tracking what content has been seen. This could be the same as URL if appropriate.
        /// </summary>
        [JsonProperty(Name = "id", Required = true)]
        public string ID { get; private set; }

        /// <summary>
        /// Specifies the full location of this piece of content. Required for most kinds of content but an item that only had an external_url would not need this.
        /// </summary>
        [JsonProperty(Name = "url")]
        public string URL { get; private set; }

        /// <summary>
        /// 	Specifies the full location of the remote content that this item commented on or linked to.
        /// </summary>
        [JsonProperty(Name = "external_url")]
        public string ExternalURL { get; private set; }

        /// <summary>
        /// Specifies the plain title of this content.
        /// </summary>
        [JsonProperty(Name = "title")]
        public string Title { get; private set; }

        /// <summary>
        /// 	Specifies the HTML-encoded content.
        /// </summary>
        [JsonProperty(Name = "content_html")]
        public string ContentHTML { get; private set; }

        /// <summary>
        /// Specifies the plain text contents.
        /// </summary>
        [JsonProperty(Name = "content_text")]
        public string ContentText { get; private set; }

        /// <summary>
        /// Specifies a short summary of this content.
        /// </summary>
        [JsonProperty(Name = "summary")]
        public string Summary { get; private set; }

        /// <summary>
        /// Specifies the full location of the main image for this content.
        /// </summary>
        [JsonProperty(Name = "image")]
        public string Image { get; private set; }

        /// <summary>
        /// 	Specifies the full location of the banner image for this content.
        /// </summary>
        [JsonProperty(Name = "banner_image")]
        public string BannerImage { get; private set; }

        /// <summary>
        /// Specifies the date this content was first published.
        /// </summary>
        [JsonProperty(Name = "date_published")]
        public DateTime Published { get; private set; }

        /// <summary>
        /// Specifies the date this content was updated.
        /// </summary>
        [JsonProperty(Name = "date_modified")]
        public DateTime? Modified { get; private set; }

        /// <summary>
        /// 	An object describing the author of this content.
        /// </summary>
        [JsonProperty(Name = "author")]
        public JsonFeedAuthor Author { get; private set; }

        /// <summary>
        /// An array of any tags supplied to this content.
        /// </summary>
        [JsonProperty(Name = "tags")]
        public HashSet<string> Tags { get; private set; } = new HashSet<string>();

        /// <summary>
        /// 	An array of files related to this content.
        /// </summary>
        [JsonProperty(Name = "attachments")]
        public IEnumerable<JsonFeedAttachment> Attachments { get; private set; } = new List<JsonFeedAttachment>();

        /// <summary>
        /// 	Custom properties.
        /// </summary>
        [JsonProperty(Custom = true)]
        public Dictionary<string, object> Custom { get; private set; } = new Dictionary<string, object>();
    }
}
