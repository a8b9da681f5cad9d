/*
 * Exposes a named variable as a REST entity whose data lives in an EntityAttribute. The name is
 * the ID, and parent, inherited state and stored settings all come from that attribute. When the
 * attribute already exists, the constructor loads the Sensitive flag from Settings. A commit then
 * checks access, validates the name, writes the flag back and saves with the elevated context.
 * Inherited variables refuse one action no matter what the base authorization rule says.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Galdezo.Server.BLL
{
    public abstract class Variable : Entity<string>
    {
        /// <summary>
        /// Put in front of a variable name to form the attribute key; Variables uses it both to
        /// look up variables and to filter listings.
        /// </summary>
        internal static readonly string prefix = kv.elr("", 58308);

        /// <summary>
        /// Every commit checks the name against this pattern; a name that does not match is
        /// rejected with a bad-request error before anything is written.
        /// </summary>
        internal static readonly Regex regex = new Regex(kv.elr("", 61591), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Apart from the name, every stored property reads or writes through this record.
        /// </summary>
        protected readonly EntityAttribute attribute;

        protected string name;

        private bool sensitive;

        public override string ID
        {
            get
            {
                return name;
            }
        }

        [RestProperty(Access = RestPropertyAccessFlags.Read)]
        public abstract string Value { get; set; }

        public override IEntity Parent
        {
            get
            {
                return attribute.Parent;
            }
        }

        protected internal override AuthorizationType Authorization
        {
            get
            {
                return authorization;
            }
        }

        internal Guid ParentID
        {
            get
            {
                return attribute.ParentID;
            }
            set
            {
                attribute.ParentID = value;
            }
        }

        [RestProperty]
        public bool Inherited
        {
            get
            {
                return attribute.Inherited;
            }
        }

        [RestProperty]
        public virtual VariableType Type
        {
            get
            {
                return VariableType.Unknown;
            }
        }

        [RestProperty]
        public bool Sensitive
        {
            get
            {
                return sensitive;
            }

            set
            {
                sensitive = value;
            }
        }

        /// <summary>
        /// Starts as Parent; Variables replaces it with its own authorization on each variable it
        /// creates or adds, and the Authorization override returns it.
        /// </summary>
        internal AuthorizationType authorization = AuthorizationType.Parent;

        /// <summary>
        /// Only an attribute that is not New has stored settings to load, so a new variable keeps
        /// Sensitive false until it is set. Initialize is virtual and runs from this base
        /// constructor, so an override runs before the derived constructor body does.
        /// </summary>
        protected Variable(EntityAttribute attribute)
        {
            this.attribute = attribute;
            if (attribute.ObjectState != DataObjectState.New)
            {
                Initialize();
            }
        }

        public abstract string GetValue(EnvironmentContext context);
        
        public virtual string GetValue()
        {
            // Falls back to the System context when no ambient context exists, so a call outside a
            // request still has a context.
            return GetValue(EnvironmentContext.Current ?? EnvironmentContext.System);
        }

        protected virtual void Initialize()
        {
            Dictionary<string, object> dic = attribute.Settings;
            if (dic != null)
            {
                // A stored value that is not a boxed bool makes this cast throw
                // InvalidCastException.
                if (attribute.Settings.TryGetValue(kv.elr("", 58356), out object val))
                {
                    Sensitive = (bool)val;
                }
            }
        }

        /// <summary>
        /// Settings must already exist; InternalCommit creates the dictionary before it calls this.
        /// The key is stored only when the flag is true and removed otherwise.
        /// </summary>
        protected virtual void Flush()
        {
            if (Sensitive)
            {
                attribute.Settings[kv.elr("", 63358)] = true;
            }
            else
            {
                attribute.Settings.Remove(kv.elr("", 63358));
            }
        }

        /// <summary>
        /// An inherited variable refuses one specific action outright; every other action, and
        /// every action on a non-inherited variable, falls through to the base rule.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            var inherited = attribute.Inherited;
            if (inherited)
            {
                if (action.Equals(kv.elr("", 60313)))
                {
                    return false;
                }
            }
            return base.IsAuthorized(environment, action);
        }
        protected override void InternalDelete(EnvironmentContext context)
        {
            if (!Authorized(context, kv.elr("", 60202)))
            {
                throw new RestAccessDeniedException();
            }
            attribute.Delete(context.Elevated);
        }

        /// <summary>
        /// The steps run in order: the access check (one action name for a New attribute, another
        /// for an existing one), then name validation, then the settings are written. A rejected
        /// commit therefore changes nothing. System is set so that Variables.Get and List recognise
        /// the attribute as a variable.
        /// </summary>
        protected override void InternalCommit(EnvironmentContext context)
        {
            if (!Authorized(context, attribute.ObjectState == DataObjectState.New ? kv.elr("", 57773) : kv.elr("", 60818)))
            {
                throw new RestAccessDeniedException();
            }
            if (!regex.IsMatch(name))
            {
                throw new RestBadRequestException(kv.elr("", 58222));
            }
            if (attribute.Settings == null)
            {
                attribute.Settings = new Dictionary<string, object>();
            }
            Flush();
            attribute.System = true;
            // The access check above already ran against the caller's context, so the write itself
            // uses the elevated one.
            attribute.Commit(context.Elevated);
        }
    }
}
