/*
 * Represents an attribute record attached to another entity: a string id, a parent Guid, an
 * optional typed link and a settings dictionary. Settings are parsed from JSON when an existing
 * record is loaded and written back as JSON on commit. Authorization is checked next, and then the
 * record is stored through the data layer's EntityAttributes. EntityAttributeBase<TID> is a
 * separate base that holds an EntityAttribute beside its own id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Subclasses set the protected id field, and ID returns that field rather than anything taken
    /// from the attribute.
    /// </summary>
    abstract public class EntityAttributeBase<TID> : Entity<TID>
    {
        public override TID ID => this.id;

        protected TID id;

        protected readonly EntityAttribute attribute;

        internal EntityAttributeBase(EntityAttribute attribute)
        {
            this.attribute = attribute;
        }
    }

    public class EntityAttribute : Entity<string, Galdezo.Server.DAL.EntityAttribute>, IEntity
    {
        [RestProperty(Required = true, Access = RestPropertyAccessFlags.Default, Nullable = false)]
        public new string ID
        {
            get => data.ID;
            // The id can change only while the record is New; any later assignment throws
            // ArgumentException.
            set
            {
                if (data.ObjectState != Galdezo.DAL.DataObjectState.New)
                    throw new ArgumentException("", "ID");

                data.ID = value;
            }
        }

        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        /// <summary>
        /// Resolved again on each access by id alone through Entities.Get. It uses the current
        /// context's Elevated context, or null when there is no current context.
        /// </summary>
        public override IEntity Parent => Entities.Get(EnvironmentContext.Current?.Elevated, data.Parent, CacheBehavior.Default, CacheAccess.Read);
        public Guid ParentID { get => data.Parent; set => data.Parent = value; }

        public bool System { get => data.System; set => data.System = value; }

        [RestProperty]
        public EntityType Type => ((EntityType)data.Type);

        [RestProperty]
        public EntityRef Reference
        {
            get
            {
                var link = data.Link;
                if (!link.HasValue)
                    return null;

                return EntityRef.Get(EnvironmentContext.Current.Elevated, (EntityType)data.Type, link.Value, EntityRefType.Minimal);
            }
        }

        [RestProperty]
        public Entity<Guid> Link
        {
            get
            {
                var link = data.Link;
                if (!link.HasValue)
                    return null;

                return Entities.GetEntity((EntityType)data.Type, link.Value);
            }
            // Stores the linked entity's EntityType as a byte next to its id, and a null value
            // resets them to Unknown and null. Link and Reference both rebuild the target from
            // this pair.
            set
            {
                if (value != null)
                {
                    data.Type = (byte)Entities.GetEntityType(value.GetType());
                    data.Link = value.ID;
                }
                else
                {
                    data.Type = (byte)EntityType.Unknown;
                    data.Link = null;
                }
            }
        }

        internal bool Inherited => (data.Inherited);

        public Guid? LinkID => data.Link;

        private Dictionary<string, object> settings;

        [RestProperty]
        public Dictionary<string, object> Settings
        {
            get => settings;
            set => settings = value;
        }

        /// <summary>
        /// System attributes are open only to AccessTokenSystem tokens; all other checks fall
        /// through to the base hook.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (data.System && !(environment.Token is AccessTokenSystem))
                return false;

            return base.IsAuthorized(environment, action);
        }

        public EntityAttribute() : base(new Galdezo.Server.DAL.EntityAttribute())
        {
        }

        public EntityAttribute(Galdezo.Server.DAL.EntityAttribute data) : base(data)
        {
            if (data.ObjectState != Galdezo.DAL.DataObjectState.New)
                Initialize();
        }

        /// <summary>
        /// Runs only for records that are not New. A null or empty JSON string gives null settings,
        /// and JSON that does not parse to a dictionary also gives null through the as cast.
        /// </summary>
        protected void Initialize()
        {
            if (string.IsNullOrEmpty(data.Settings))
                settings = null;
            else
                settings = JsonSerializer.FromString(data.Settings) as Dictionary<string, object>;
        }

        /// <summary>
        /// Settings are serialized into the data object before the authorization check. The action
        /// is CREATE for a New record and UPDATE otherwise, and the record is stored only when the
        /// check passes.
        /// </summary>
        protected internal override void InternalCommit(EnvironmentContext context, Galdezo.DAL.DataObjectState state)
        {
            data.Settings = (settings != null) ? JsonSerializer.ToString(settings) : null;

            if (!Authorized(context, (state == Galdezo.DAL.DataObjectState.New) ? "CREATE" : "UPDATE"))
                throw new RestAccessDeniedException();

            Galdezo.Server.DAL.EntityAttributes.Set(data);
        }

        /// <summary>
        /// After a DELETE check, the record is removed by its parent id and attribute id.
        /// </summary>
        protected override void InternalDelete(EnvironmentContext context)
        {
            if (!Authorized(context, "DELETE"))
                throw new RestAccessDeniedException();

            Galdezo.Server.DAL.EntityAttributes.Unset(data.Parent, data.ID);
        }
    }
}
