/*
 * Holds one identity source record as a Guid-keyed data object whose properties are plain get/set
 * wrappers over private fields, with no validation or change tracking in this class. An instance
 * made without arguments starts in the New state with a fresh sequential Guid, while one built
 * from a given Guid starts ReadOnly, so the constructor a caller picks decides the starting state.
 */
using System;

using Galdezo.Cache;


namespace Galdezo.Server.DAL
{
    /// <summary>
    /// The key and the starting state go only to the DataObject base constructor; this class keeps
    /// neither itself.
    /// </summary>
    public class IdentitySource : Galdezo.DAL.DataObject<Guid>
    {
        private Guid parent;

        /// <summary>
        /// Nullable, unlike Parent, so an identity source can have no icon; it stays null until
        /// set.
        /// </summary>
        private Guid? icon;

        private String name;

        private String type;

        /// <summary>
        /// Enabled and Hidden start as false in a fresh instance until they are set.
        /// </summary>
        private Boolean enabled;

        private String displayName;

        private Boolean hidden;

        private String description;

        /// <summary>
        /// Settings, Filters and both policy strings are kept as raw text; this class neither
        /// parses nor checks them, and they start null.
        /// </summary>
        private String settings;

        private String filters;

        private String accountLockoutPolicy;

        private String passwordPolicy;



        public Guid Parent
        {
            get { return this.parent; }
            set { this.parent = value; }
        }


        public Guid? Icon
        {
            get { return this.icon; }
            set { this.icon = value; }
        }


        public String Name
        {
            get { return this.name; }
            set { this.name = value; }
        }


        public String Type
        {
            get { return this.type; }
            set { this.type = value; }
        }


        public Boolean Enabled
        {
            get { return this.enabled; }
            set { this.enabled = value; }
        }


        public String DisplayName
        {
            get { return this.displayName; }
            set { this.displayName = value; }
        }


        public Boolean Hidden
        {
            get { return this.hidden; }
            set { this.hidden = value; }
        }


        public String Description
        {
            get { return this.description; }
            set { this.description = value; }
        }


        public String Settings
        {
            get { return this.settings; }
            set { this.settings = value; }
        }


        public String Filters
        {
            get { return this.filters; }
            set { this.filters = value; }
        }


        /// <summary>
        /// Only this property and PasswordPolicy are virtual, so a subclass can override just these
        /// two while the rest stay fixed.
        /// </summary>
        public virtual String AccountLockoutPolicy
        {
            get { return this.accountLockoutPolicy; }
            set { this.accountLockoutPolicy = value; }
        }


        public virtual String PasswordPolicy
        {
            get { return this.passwordPolicy; }
            set { this.passwordPolicy = value; }
        }



        /// <summary>
        /// Instantiates a new IdentitySource object.
        /// </summary>

        public IdentitySource() : base(Galdezo.DAL.DataObjectState.New, Galdezo.DAL.SequentialGuid.NewGuid())
        {
        }


        /// <summary>
        /// Instantiates a new IdentitySource object.
        /// </summary>

        public IdentitySource(Guid id) : base(Galdezo.DAL.DataObjectState.ReadOnly, id)
        {
        }
    }
}
