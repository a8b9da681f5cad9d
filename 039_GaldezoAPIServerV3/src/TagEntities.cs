/*
 * Manages which Guid-keyed entities carry a tag. Add and Remove send the entity to
 * '/entities/$links', while Get and List read from '/entities' itself under the tag's path.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;

	public class TagEntities
	{
		private readonly RestClient client;
		private readonly String path;
		internal TagEntities(RestClient client, String parent)
		{
			this.client = client;
			path = parent + "/entities";
		}
		public void Add(Entity<Guid> entity)
		{
			// Any Entity<Guid> subtype can be passed; it is typed here as its base.
			this.client.Add<Entity<Guid>>(path + "/$links", entity);
		}
		public Entity<Guid> Get(Guid id)
		{
			return client.Get<Entity<Guid>>(this.path + "/" + id);
		}
		public IEnumerable<Entity<Guid>> List()
		{
			return client.List<Entity<Guid>>(path);
		}
		public IEnumerable<Entity<Guid>> List(IDictionary<String, Object> parameters)
		{
			return client.List<Entity<Guid>>(this.client.ConstructPath(path, parameters));
		}
		public void Remove(Entity<Guid> entity)
		{
			this.client.Remove<Entity<Guid>>(path + "/$links", entity);
		}
	}
}
