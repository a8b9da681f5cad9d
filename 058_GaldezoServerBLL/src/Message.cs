/*
 * Wraps a DAL.Message row as a REST-exposed entity whose properties read and write the row's
 * fields directly, with authorization deferred to its parent entity. Creator and modifier ids are
 * turned into identities only when read, either through the zone's user set or through
 * IdentityRef. Delete and commit first check the messages access resource, then call the DAL
 * Messages store and turn referenced or duplicate DAL errors into REST exceptions. Commit stamps
 * CreatedBy or ModifiedBy from the context user before writing.
 */
using System.Collections.Generic;
using System;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class Message : Entity<Guid, DAL.Message>, IEntity
    {
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public string Subject
        {
            get => data.Subject;
            set => data.Subject = value;
        }

        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public virtual string Content
        {
            get => data.Content;
            set => data.Content = value;
        }

        [RestProperty]
        public MessageType Type
        {
            // The type is stored as a byte; a byte with no matching enum member casts to an
            // undefined MessageType value instead of failing.
            get => (MessageType)data.Type;
            set => data.Type = (byte)value;
        }

        [RestProperty()]
        public DateTime CreatedAt => data.CreatedAt;

        /// <summary>
        /// A null creator id gives null without any lookup; otherwise the id is resolved in the
        /// Users set of the Zone that Find returns.
        /// </summary>
        [RestProperty()]
        public Identity CreatedBy =>
            data.CreatedBy == null
                ? null
                : Find<Zone>().Users.Get(data.CreatedBy, CacheBehavior.Valid, CacheAccess.Default);

        /// <summary>
        /// Resolves with the system context, not the caller's, so the reference does not depend on
        /// the caller's rights.
        /// </summary>
        [RestProperty()]
        public IdentityRef CreatedByRef =>
            data.CreatedBy == null
                ? null
                : IdentityRef.Get(EnvironmentContext.System, data.CreatedBy, behavior: CacheBehavior.Valid);

        [RestProperty()]
        public DateTime? ModifiedAt => data.ModifiedAt;

        [RestProperty()]
        public Identity ModifiedBy =>
            data.ModifiedBy == null
                ? null
                : Find<Zone>().Users.Get(data.ModifiedBy, CacheBehavior.Valid, CacheAccess.Default);

        [RestProperty]
        public IdentityRef ModifiedByRef =>
            data.ModifiedBy == null
                ? null
                : IdentityRef.Get(EnvironmentContext.System, data.ModifiedBy, behavior: CacheBehavior.Valid);

        /// <summary>
        /// Uses the elevated form of the current context so that looking up the parent is not
        /// limited by the caller's rights.
        /// </summary>
        public override IEntity Parent => Entities.Get(EnvironmentContext.Current.Elevated, data.Parent);

        /// <summary>
        /// Messages&lt;T&gt;.Add sets this before committing, which links the new row to its parent
        /// set.
        /// </summary>
        internal Guid ParentId
        {
            get => data.Parent;
            set => data.Parent = value;
        }

        internal Message(DAL.Message c) : base(c)
        {
        }

        protected override void InternalDelete(EnvironmentContext context)
        {
            // The access check runs before the DAL is touched, so a denied caller leaves the store
            // unchanged.
            if (!Authorized(context, Properties.Resources.Access_cc_Api_cc_Messages))
                throw new RestAccessDeniedException();

            try
            {
                Messages.Remove(data.ID);
            }
            catch (DalException exc)
            {
                // Only referenced errors are mapped; any other DalException is rethrown by the
                // bare throw with its stack intact.
                if (exc is DalReferencedException)
                    throw new RestResourceReferencedException(Properties.Resources.MessageDeletioonRestriction);

                throw;
            }
        }

        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            if (!Authorized(context,
                state == DataObjectState.New
                    ? Properties.Resources.Access_cc_Api_cc_Messages
                    : Properties.Resources.Access_cc_Api_cc_Messages))
                throw new RestAccessDeniedException();

            try
            {
                var usr = context.User;

                if (state == DataObjectState.New)
                {
                    // With no user in the context, the creator id is stored as null.
                    data.CreatedBy = usr?.ID;
                    // Review messages are written through Messages.Set, while every other type
                    // goes through Messages.Add.
                    if (Type == MessageType.Review)
                        Messages.Set(data);
                    else
                        Messages.Add(data);
                }
                else
                {
                    // Updates stamp only the modifier and leave CreatedBy as it was.
                    data.ModifiedBy = usr?.ID;
                    Messages.Modify(data);
                }
            }
            catch (DalException exc)
            {
                if (exc is DalDuplicateException)
                    throw new RestDuplicateResourceException(Properties.Resources.MessageDuplicateDefinition);

                throw;
            }
        }
    }
}
