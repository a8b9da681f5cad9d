/*
 * Read-only wrapper for an API certificate keyed by Guid. Key, validity, issuer, subject and
 * thumbprint details are read from the wrapped value on each access.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
    public class Certificate : Entity<Guid>
    {
        private readonly API.Server.V3.Certificate certificate;

        #region Properties

        /// <summary>
        /// Reports only whether a private key exists; no property here exposes key material.
        /// </summary>
        public bool HasPrivateKey => certificate.HasPrivateKey;
        public string Name => certificate.Name;
        public string Issuer => certificate.Issuer;
        public string IssuerName => certificate.IssuerName;
        /// <summary>
        /// NotBefore and NotAfter bound the validity period and are passed through as DateTime
        /// without conversion.
        /// </summary>
        public DateTime NotBefore => certificate.NotBefore;
        public DateTime NotAfter => certificate.NotAfter;
        public int KeySize => certificate.KeySize;
        public string SerialNumber => certificate.SerialNumber;
        public string Subject => certificate.Subject;
        public string SubjectName => certificate.SubjectName;
        public string Thumbprint => certificate.Thumbprint;
        public string Description => certificate.Description;

        #endregion Properties

        #region Constructors

        internal Certificate(API.Server.V3.Certificate value) : base(value.ID) => this.certificate = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.Certificate GetData() => certificate;

        /// <summary>
        /// A null API value gives null instead of a wrapper. Calling the constructor with null
        /// would fail when it reads value.ID.
        /// </summary>
        internal static Certificate fromApi(API.Server.V3.Certificate value) => value != null ? new Certificate(value) : null;

        #endregion Methods
    }
}
