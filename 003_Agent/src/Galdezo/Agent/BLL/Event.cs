/*
 * Wraps a data-layer event record as an entity whose type and status enums are stored as integers
 * in that record. Events can only be created, never changed: committing checks that the entity is
 * new and that the caller is authorized, then adds the record to the data layer. The parent zone
 * is looked up by the stored zone id each time it is read.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Agent.BLL
{
	public sealed class Event : Entity<Guid, DAL.Event>
	{
		protected override AuthorizationType Authorization => AuthorizationType.Self;

		[Rest.RestPropertyAttribute]
		public EventType Type
		{
			get => (EventType) data.Type;
			set => data.Type = (int) value;
		}

		[Rest.RestPropertyAttribute]
		public EventStatus Status
		{
			get => (EventStatus) data.Status;
			internal set => data.Status = (int) value;
		}

		[Rest.RestPropertyAttribute]
		public Dictionary<string, object> Details
		{
			get => data.Details;
			internal set => data.Details = value;
		}

		[Rest.RestPropertyAttribute]
		public List<Guid> Entities
		{
			get => data.Entities;
			internal set => data.Entities = value;
		}

		[Rest.RestPropertyAttribute]
		public string Identity
		{
			get => data.Identity;
			internal set => data.Identity = value;
		}

		[Rest.RestPropertyAttribute]
		public DateTime CreatedAt => data.CreatedAt;

		internal bool IsSent => data.Sent;

		internal Guid ParentId
		{
			get => data.Parent;
			set => data.Parent = value;
		}

		/// <summary>
		/// The zone is resolved on every access through the ambient
		/// EnvironmentContextToken.Current, not through a context passed in by the caller.
		/// </summary>
		public override Entity Parent => Zones.FindById(EnvironmentContextToken.Current, data.Parent, CacheBehavior.Default, CacheAccess.Default);

		/// <summary>
		/// CreatedAt is stamped in UTC at construction, and ParentId keeps its default empty Guid,
		/// which is the value Events.Add requires before it assigns the zone id.
		/// </summary>
		internal Event() : base(new DAL.Event { CreatedAt = DateTime.UtcNow })
		{
		}

		internal Event(DAL.Event data) : base(data)
		{
		}

		public override void Commit(EnvironmentContextToken context, DataObjectState state)
		{
			// Any state other than New is refused, so stored events cannot be updated or removed
			// through this method.
			if (state != DataObjectState.New)
				throw new Rest.RestAccessDeniedException();

			if (!Authorized(context, StringDecoder.DecodeString("", 59829)))
				throw new Rest.RestAccessDeniedException();

			DAL.Events.Add(data);
		}
	}
}
