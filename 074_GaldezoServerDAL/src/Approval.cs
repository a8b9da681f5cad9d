using System;

using Galdezo.DAL;

namespace Galdezo.Server.DAL {

    /// <summary>
    /// Data-object representing to what extend an item has been approved.
    /// </summary>
    public class Approval : DataObject<Guid> {

        private Guid parent;
        /// <summary>
        /// Reference to the approval's parent.
        /// </summary>
        public Guid Parent { get { return parent; } set { parent = value; } }

        private Guid package;
        /// <summary>
        /// Reference to the package the approval belongs to.
        /// </summary>
        public Guid Package { get { return package; } set { package = value; } }

        private byte state;
        /// <summary>
        /// Approval state.
        /// </summary>
        public byte State { get { return state; } set { state = value; } }

        private DateTime requestedAt;
        /// <summary>
        /// Timestamp of when the approval was requested.
        /// </summary>
        public DateTime RequestedAt { get { return requestedAt; } set { requestedAt = value; } }

        private string description;
        /// <summary>
        /// Optional description describing the status of the approval, or <c>null</c> if no description has been provided.
        /// </summary>
        public string Description { get { return description; } set { description = value; } }

        private DateTime? modifiedAt;
        /// <summary>
        /// Timestamp of when the approval was last modified, or <c>null</c> if the approval has not been modified.
        /// </summary>
        public DateTime? ModifiedAt { get { return modifiedAt; } set { modifiedAt = value; } }

        private string modifiedBy;
        /// <summary>
        /// Reference to the user that modified the approval, or <c>null</c> of the approval has never been modified.
        /// </summary>
        public string ModifiedBy { get { return modifiedBy; } set { modifiedBy = value; } }

        private string modifiedReason;
        /// <summary>
        /// Reason as to why the approval was modified; or <c>null</c> if no reason was given.
        /// </summary>
        public string ModifiedReason { get { return modifiedReason; } set { modifiedReason = value; } }

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Approval"/> class.
        /// </summary>
        /// <param name="id">
        /// The globally unique id of the data-object.
        /// </param>
        public Approval (Guid id) : base (DataObjectState.ReadOnly, id) { }
        #endregion
    }
}
