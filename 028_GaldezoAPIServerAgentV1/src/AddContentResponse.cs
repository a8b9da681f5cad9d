/*
 * Reply to adding content: a list of items, each giving the new content's id, name and file name.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class AddContentResponseItem
	{
		[JsonProperty(Name="contentId")]
		public Guid ID { get; set; }

		/// <summary>
		/// An empty JsonProperty leaves Name and Filename on the serializer's default key names.
		/// </summary>
		[JsonProperty()]
		public string Name { get; set; }

		[JsonProperty()]
		public string Filename { get; set; }
	}

	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class AddContentResponse
	{
		[JsonProperty(Name="content")]
		public List<AddContentResponseItem> Contents { get; set; } = new List<AddContentResponseItem>();
	}
}
