using System;

namespace Galdezo.DAL
{
    /// <summary>
    /// Exceptie om op het niveau van het data acces aan te geven dat een entiteit die gezocht werd niet gevonden is.
    /// </summary>
    [Serializable]
    public class DalNotFoundException : DalException
    {
        /// <summary>
        /// Maakt een nieuwe instantie van deze exceptie aan
        /// </summary>
        public DalNotFoundException()
            : base(nameof(DalNotFoundException))
        { }

        /// <summary>
        /// Maakt een nieuwe instantie van deze exceptie aan
        /// </summary>
        /// <param name="message">De verduidelijkende boodschap</param>
        public DalNotFoundException(string message)
            : base(nameof(DalNotFoundException), message)
        { }

        /// <summary>
        /// Maakt een nieuwe instantie van deze exceptie aan
        /// </summary>
        /// <param name="message">De verduidelijkende boodschap</param>
        /// <param name="innerException">De inwendige exceptie</param>
        public DalNotFoundException(string message, Exception innerException)
            : base(nameof(DalNotFoundException), message, innerException)
        { }
    }
}
