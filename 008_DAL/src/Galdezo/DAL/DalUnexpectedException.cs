using System;

namespace Galdezo.DAL
{
    /// <summary>
    /// Exceptie om op het niveau van het data access aan te geven dat er een onverwachte fout is opgetreden.
    /// </summary>
    [Serializable]
    public class DalUnexpectedException : DalException
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DalUnexpectedException()
            : base(nameof(DalUnexpectedException))
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Boodschap.</param>
        public DalUnexpectedException(string message)
            : base(nameof(DalUnexpectedException), message)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Boodschap.</param>
        /// <param name="innerException">Inwendige exceptie.</param>
        public DalUnexpectedException(string message, Exception innerException)
            : base(nameof(DalUnexpectedException), message, innerException)
        { }
    }
}
