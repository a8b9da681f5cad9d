/*
 * Wraps a persisted context record as a read-only REST entity under a parent entity, exposing its
 * ID and name. Two actions are refused before the base authorization check runs, and committing is
 * handed to the parent, which owns the storage.
 */
using System;
using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
    public sealed class Context : Entity<Guid>
    {
        public override Guid ID
        {
            get
            {
                return this._model.ID;
            }
        }

        [RestProperty()]
        public string Name
        {
            get
            {
                return this._model.Name;
            }
        }

        protected override AuthorizationType Authorization
        {
            get
            {
                return AuthorizationType.Self;
            }
        }

        public override Entity Parent
        {
            get
            {
                return this._parent;
            }
        }

        /// <summary>
        /// The record is held by reference, so later changes to it show through ID and Name.
        /// </summary>
        internal Context(Entity parent, DAL.Context model)
        {
            this._parent = parent;
            this._model = model;
        }

        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            if (action.Equals(StringDecoder.DecodeString("", 60811)) || action.Equals(StringDecoder.DecodeString("", 58986)))
            {
                return false;
            }
            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Nothing is stored on the context itself; the parent's commit persists it.
        /// </summary>
        public override void Commit(EnvironmentContextToken context)
        {
            this._parent.Commit(context);
        }

        private readonly DAL.Context _model;

        private readonly Entity _parent;
    }
}
