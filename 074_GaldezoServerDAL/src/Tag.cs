/*
 * Guid-keyed data object for a tag with a parent link and display fields, created either as new or
 * as read-only from an existing id.
 */
namespace Galdezo.Server.DAL
{
    using global::System;
    using Galdezo.DAL;

    public class Tag : DataObject<Guid>
    {
        #region Public Properties

        public Guid Parent { get; set; }

        public byte Type { get; set; }

        public bool Builtin { get; set; }

        public bool Managed { get; set; }

        public Guid? Icon { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }

        public string Description { get; set; }

        #endregion Public Properties

        #region Public Constructors

        /// <summary>
        /// Starts a new tag whose id is a freshly generated sequential Guid.
        /// </summary>
        public Tag()
            : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        public Tag(Guid id)
            : base(DataObjectState.ReadOnly, id)
        {
        }

        #endregion Public Constructors
    }
}
