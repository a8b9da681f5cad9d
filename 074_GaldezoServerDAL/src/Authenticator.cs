using System;

using Galdezo.DAL;

namespace Galdezo.Server.DAL {

    /// <summary>
    /// Data-object representing an authenticator.
    /// </summary>
    public class Authenticator : DataObject<Guid> {

        private Guid parent;
        /// <summary>
        /// Reference to the parent authenticator.
        /// </summary>
        public Guid Parent { get { return parent; } set { parent = value; } }

        private string name;
        /// <summary>
        /// Name of the authenticator.
        /// </summary>
        public string Name { get { return name; } set { name = value; } }

        private string type;
        /// <summary>
        /// Type of the authenticator.
        /// </summary>
        public string Type { get { return type; } set { type = value; } }

        private bool enabled;
        /// <summary>
        /// <c>true</c> if the authenticator is enabled; <c>false</c> otherwise.
        /// </summary>
        public bool Enabled { get { return enabled; } set { enabled = value; } }

        private string identifier;
        /// <summary>
        /// Unique, authenticator specific identifier.
        /// </summary>
        public string Identifier { get { return identifier; } set { identifier = value; } }

        private string description;
        /// <summary>
        /// Optional description that describes the authenticator in more detail, or <c>null</c> if no description has been provided.
        /// </summary>
        public string Description { get { return description; } set { description = value; } }

        private string settings;
        /// <summary>
        /// Authenticator specific settings, generally contains extra information that is only relevant for a specific authenticator.
        /// </summary>
        public string Settings { get { return settings; } set { settings = value; } }

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Authenticator"/> class.
        /// </summary>
        public Authenticator () : base (DataObjectState.New, SequentialGuid.NewGuid ()) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Authenticator"/> class.
        /// </summary>
        /// <param name="id">
        /// The globally unique id of the data-object.
        /// </param>
        public Authenticator (Guid id) : base (DataObjectState.ReadOnly, id) { }
        #endregion
    }
}
