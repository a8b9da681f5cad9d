/*
 * Guid-keyed data object that carries a byte-array secret and is only ever built from an existing
 * id.
 */
namespace Galdezo.Server.DAL
{
    using global::System;
    using Galdezo.DAL;

    public class System : DataObject<Guid>
    {
        #region Public Properties

        public byte[] Secret { get; set; }

        #endregion Public Properties

        #region Public Constructors

        /// <summary>
        /// Instances always start read-only for the given id.
        /// </summary>
        public System(Guid id)
            : base(DataObjectState.ReadOnly, id)
        {
        }

        #endregion Public Constructors
    }
}
