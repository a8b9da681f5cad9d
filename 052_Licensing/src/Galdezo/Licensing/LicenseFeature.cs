using System;

namespace Galdezo.Licensing
{
    /// <summary>
    /// Represents a license feature.
    /// </summary>
    public class LicenseFeature
    {
        #region Private members

        /// <summary>
        /// The license feature id.
        /// </summary>
		private readonly Guid m_id;

        /// <summary>
        /// The license feature expiration date.
        /// </summary>
		private readonly DateTime? m_expires;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the id of the license feature.
        /// </summary>
        /// <value>
        /// The id of the license feature.
        /// </value>
		public Guid ID
        {
            get { return m_id; }
        }

        /// <summary>
        /// Gets the expiration date of the license feature.
        /// </summary>
        /// <value>
        /// The expiration date of the license feature.
        /// </value>
		public DateTime? Expires
        {
            get { return m_expires; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseFeature" /> class.
        /// </summary>
        /// <param name="id">The id of the license feature.</param>
		public LicenseFeature(Guid id)
        {
            m_id = id;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseFeature"/> class.
        /// </summary>
        /// <param name="id">The id of the license feature.</param>
        /// <param name="expires">The expiration date of the license feature.</param>
		public LicenseFeature(Guid id, DateTime expires)
            : this(id)
        {
            m_expires = expires;
        }

        #endregion
    }
}
