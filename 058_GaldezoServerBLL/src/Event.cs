/*
 * Read-mostly business entity over a DAL event record. It exposes source, identity, type, status,
 * target and JSON details as REST properties, and resolves references through the elevated or
 * system context so the caller's own rights do not limit them. Writes through the entity layer are
 * refused: commit always throws, and IsAuthorized denies the Delete action.
 */
using System;
using System.Collections.Generic;
using Galdezo.DAL;
using Galdezo.Rest;


namespace Galdezo.Server.BLL {
	public class Event : Entity<Guid, Galdezo.Server.DAL.Event>, IEntity {
		#region Properties
		[RestProperty(Searchable = true)]
		public EntityRef Source { get { return EntityRef.Get(EnvironmentContext.Current.Elevated, this.data.Source); } }
		internal Guid SourceID { set { this.data.Source = value; } }
		[RestProperty(Searchable = true)]
		public IdentityRef Identity { get { return IdentityRef.Get(EnvironmentContext.System, this.data.Identity); } }
		internal string IdentityName { set { this.data.Identity = value; } }
		[RestProperty]
		public EventType Type { get { return (EventType) this.data.Type; } internal set { this.data.Type = (byte) value; } }
		[RestProperty]
		public EventStatus Status { get { return (EventStatus) this.data.Status; } internal set { this.data.Status = (byte) value; } }
		[RestProperty(Searchable = true)]
		public new EntityRef Target { get { return this.data.Target.HasValue ? EntityRef.Get(EnvironmentContext.Current.Elevated, this.data.Target.Value) : null; } }
		internal Guid? TargetID { set { this.data.Target = value; } }
		[RestProperty]
		public Dictionary<string, object> Details { get { try { return Galdezo.Json.JsonSerializer.FromString(this.data.Details) as Dictionary<string, object>; } catch { return null; } } internal set { this.data.Details = value != null ? Galdezo.Json.JsonSerializer.ToString(value, null) : null; } }
		public string RawData { get { return this.data.Details; } }
		[RestProperty]
		public DateTime CreatedAt { get { return this.data.CreatedAt; } set { this.data.CreatedAt = value; } }
		public override IEntity Parent { get { return Entities.Get(EnvironmentContext.Current?.Elevated, this.data.Parent); } }
		internal Guid ParentID { get { return this.data.Parent; } set { this.data.Parent = value; } }
		internal Galdezo.Server.DAL.Event DataObject { get { return this.data; } }
		#endregion

		internal Event() : base(new Galdezo.Server.DAL.Event()) {}
		internal Event(Galdezo.Server.DAL.Event c) : base(c) {}

		/// <summary>
		/// Delete is denied for every context, and other actions defer to the base rules.
		/// </summary>
		protected internal override bool IsAuthorized(EnvironmentContext environment, string action) {
			if (action.Equals(Properties.Resources.Delete))
				return false;
			return base.IsAuthorized(environment, action);
		}

		/// <summary>
		/// Both new and modified events are rejected through this path.
		/// </summary>
		protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state) {
			throw new RestAccessDeniedException();
		}

		protected override void InternalDelete(EnvironmentContext context) {
			if (!this.Authorized(context, Properties.Resources.Delete))
				throw new RestAccessDeniedException();
			// Removes the row by ID directly in the DAL.
			Galdezo.Server.DAL.Events.Remove(this.data.ID);
		}
	}
}
