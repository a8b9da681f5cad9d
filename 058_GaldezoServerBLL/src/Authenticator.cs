/*
 * Wraps one stored authenticator record as a business entity: each REST property reads and writes
 * straight through to the data object, and saves and deletes go to DAL.Authenticators. The base
 * class is a fallback that always fails authentication and always reports challenge auth; plugin
 * subclasses override Authenticate, AuthType, Initialize and Flush. On a save, the permission is
 * checked first, then Flush runs, then the record is added or modified, and Initialize runs only
 * after an add. DAL errors for duplicates and references become REST exceptions; every other DAL
 * error is rethrown unchanged.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using System;
using System.Collections.Generic;
using DAL = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class Authenticator : Entity<Guid, DAL.Authenticator>, IEntity, IEntityName
    {
        #region JsonFormats
        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public string Name
        {
            get => data.Name;
            set => data.Name = value;
        }

        [RestProperty()]
        public bool Enabled
        {
            get => data.Enabled;
            set => data.Enabled = value;
        }

        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public string Identifier
        {
            get => data.Identifier;
            set => data.Identifier = value;
        }

        /// <summary>
        /// No setter exists, so the value only comes from the data object; the access flags list
        /// read and create only.
        /// </summary>
        [RestProperty(Required = true, Nullable = false, Access = RestPropertyAccessFlags.Read | RestPropertyAccessFlags.Create)]
        public virtual string Type => data.Type;

        [RestProperty()]
        public virtual AuthenticatorAuthType AuthType
        {
            // Every assignment throws, and every read returns Challange unless a subclass
            // overrides the property.
            get => AuthenticatorAuthType.Challange;
            set => throw new NotSupportedException();
        }

        [RestProperty(Searchable = true)]
        public string Description
        {
            get => data.Description;
            set => data.Description = value;
        }
        #endregion
        #region Entity
        /// <summary>
        /// The parent is resolved as a Zone through the elevated form of the current context, or
        /// with null when there is no current context.
        /// </summary>
        public override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, data.Parent, CacheBehavior.Valid, CacheAccess.Read);
        #endregion

        /// <summary>
        /// Internal only: Authenticators.Add uses it to attach a new authenticator to its zone.
        /// </summary>
        internal Guid ParentID
        {
            get => data.Parent;
            set => data.Parent = value;
        }

        [RestProperty()]
        public AuthenticatorIdentitySources IdentitySources => AuthenticatorIdentitySources.Instance(data.ID);

        public Authenticator() : base(new DAL.Authenticator())
        {
        }

        /// <summary>
        /// Loaded records are initialized at once; a new record is initialized only after
        /// InternalCommit has added it.
        /// </summary>
        protected internal Authenticator(DAL.Authenticator data) : base(data)
        {
            if (data.ObjectState != DataObjectState.New)
                Initialize();
        }

        /// <summary>
        /// Values that are not strings pass through unchanged. Strings are decrypted when
        /// deserializing and encrypted otherwise, using the parent zone ID as the key scope.
        /// </summary>
        private object ConvertEncrypted(JsonDirection direction, object value)
        {
            if (value.GetType() != typeof(string))
                return value;
            if (direction == JsonDirection.Deserialize)
                return Encryption.Decrypt(data.Parent, value as string);
            return Encryption.Encrypt(data.Parent, value as string, null, true);
        }

        /// <summary>
        /// Hook for subclasses to build their state from the data object; empty in the base class.
        /// </summary>
        protected virtual void Initialize()
        {
        }
        /// <summary>
        /// Hook for subclasses to copy their state back into the data object before it is stored;
        /// empty in the base class.
        /// </summary>
        protected virtual void Flush()
        {
        }

        protected sealed override void InternalDelete(EnvironmentContext context) 
        {
            if (!Authorized(context, "authenticator.delete"))
                throw new RestAccessDeniedException();
            try
            {
                DAL.Authenticators.Remove(data.ID);
            }
            catch (DalException x)
            {
                // A removal blocked by existing references becomes a REST error that carries this
                // authenticator's name.
                if (x is DalReferencedException)
                    throw new RestResourceReferencedException(Name);
                throw;
            }
        }

        protected internal sealed override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // A new record needs "authenticator.new"; any other state needs
            // "authenticator.modify".
            if (!Authorized(context, state == DataObjectState.New ? "authenticator.new" : "authenticator.modify"))
                throw new RestAccessDeniedException();
            // Flush runs before the DAL call, so subclass changes are in the data object when it
            // is written.
            Flush();
            try
            {
                if (state == DataObjectState.New)
                {
                    DAL.Authenticators.Add(data);
                    Initialize();
                }
                else
                    DAL.Authenticators.Modify(data);
            }
            catch (DalException x)
            {
                // A duplicate is reported as "duplicate_authenticator"; any other DAL error is
                // rethrown as it is.
                if (x is DalDuplicateException)
                    throw new RestDuplicateResourceException("duplicate_authenticator");
                throw;
            }
        }

        /// <summary>
        /// The base version ignores its inputs, leaves state untouched, and always returns Failed.
        /// </summary>
        public virtual AuthenticatorResult Authenticate(string username, string password, ref string state)
        {
            return AuthenticatorResult.Failed;
        }
    }
}
