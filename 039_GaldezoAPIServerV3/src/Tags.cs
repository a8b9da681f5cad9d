/*
 * Wraps '/tags' under a parent path, with each operation on its own segment. Create posts to
 * '/tags/create' and List reads '/tags/list'. Get and Patch address '/tags/{guid}/metadata', and
 * Delete uses '/tags/{guid}'.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;
	using global::System.Linq;

	public class Tags
	{
		private readonly RestClient client;
		private readonly String path;
		internal Tags(RestClient client, String parent)
		{
			this.client = client;
			path = parent + "/tags";
		}
		public Tag Create(Tag data)
		{
			return client.Create<Tag>(path + "/create", data);
		}
		public Tag Get(Guid id)
		{
			return client.Get<Tag>(this.path + "/" + id + "/metadata");
		}
		public IEnumerable<Tag> List()
		{
			return client.List<Tag>(path + "/list");
		}
		public IEnumerable<Tag> List(IDictionary<String, Object> parameters)
		{
			// Query parameters are attached to '/tags/list', not to '/tags'.
			return client.List<Tag>(this.client.ConstructPath(path + "/list", parameters));
		}
		public Tag Patch(Tag data, HashSet<String> changes)
		{
			// Targets data.ID; a null data throws before any request is made.
			return Patch(data.ID, data, changes);
		}
		public Tag Patch(Guid id, Tag data, HashSet<String> changes)
		{
			return this.client.Patch<Tag>(this.path + "/" + id + "/metadata", data, changes.ToArray());
		}
		public void Delete(Guid id)
		{
			this.client.Delete(this.path + "/" + id);
		}
	}
}
