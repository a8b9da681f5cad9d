using System;
using System.Security.Permissions;

namespace Galdezo.DAL
{
    /// <summary>
    /// Exceptie om op het niveau van het data acces aan te geven dat een entiteit die gezocht werd verwezen wordt door een andere set entiteiten.
    /// </summary>
    [Serializable]
    public class DalReferencedException : DalException
    {
        /// <summary>
        /// Maakt een nieuwe instantie van deze exceptie aan
        /// </summary>
        public DalReferencedException()
            : base(nameof(DalReferencedException))
        { }

        /// <summary>
        /// Maakt een nieuwe instantie van deze exceptie aan
        /// </summary>
        /// <param name="message">De verduidelijkende boodschap</param>
        public DalReferencedException(string message)
            : base(nameof(DalReferencedException), message)
        { }

        /// <summary>
        /// Maakt een nieuwe instantie van deze exceptie aan
        /// </summary>
        /// <param name="message">De verduidelijkende boodschap</param>
        /// <param name="innerException">De inwendige exceptie</param>
        public DalReferencedException(string message, Exception innerException)
            : base(nameof(DalReferencedException), message, innerException)
        { }
    }
}
