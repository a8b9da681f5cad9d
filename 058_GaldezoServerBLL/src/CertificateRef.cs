/*
 * Builds lightweight references to certificates that carry the issuer, subject and validity dates
 * for REST output. Get loads the certificate with read-only cache access. When no certificate
 * exists, it falls back to a reference holding only the ID, so callers always receive a non-null
 * EntityRef.
 */
using System;
using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    public class CertificateRef : EntityRef
    {
        #region --- Variables -------------------------------------------------

        private readonly string mIssuer;
        private readonly string mIssuerName;
        /// <summary>
        /// Validity window copied from the certificate. It stays at DateTime.MinValue when the
        /// reference is built from a bare Guid.
        /// </summary>
        private readonly DateTime mNotBefore;
        private readonly DateTime mNotAfter;
        private readonly string mSubject;
        private readonly string mSubjectName;

        #endregion

        #region --- Properties ------------------------------------------------

        [RestProperty]
        public string Issuer { get { return mIssuer; } }
        [RestProperty]
        public string IssuerName { get { return mIssuerName; } }
        [RestProperty]
        public DateTime NotBefore { get { return mNotBefore; } }
        [RestProperty]
        public DateTime NotAfter { get { return mNotAfter; } }
        [RestProperty]
        public string Subject { get { return mSubject; } }
        [RestProperty]
        public string SubjectName { get { return mSubjectName; } }

        #endregion

        #region --- Construction ----------------------------------------------

        /// <summary>
        /// Snapshot of the certificate's fields taken at construction. Later changes to the
        /// certificate are not reflected.
        /// </summary>
        internal CertificateRef(Certificate certificate) : base(certificate.ID, EntityType.Certificate)
        {
            Name = certificate.Name;
            mIssuer = certificate.Issuer;
            mIssuerName = certificate.IssuerName;
            mNotBefore = certificate.NotBefore;
            mNotAfter = certificate.NotAfter;
            mSubject = certificate.Subject;
            mSubjectName = certificate.SubjectName;
        }

        /// <summary>
        /// Reference for a certificate that could not be loaded: the type is Unknown, the Name is
        /// the Guid's text, and the issuer and subject fields stay null.
        /// </summary>
        internal CertificateRef(Guid certificate) : base(certificate, EntityType.Unknown)
        {
            Name = certificate.ToString();
        }

        #endregion

        #region --- Operations ------------------------------------------------

        /// <summary>
        /// Never returns null. For example, an unknown id produces a reference whose Name is that
        /// Guid's text and whose type is Unknown.
        /// </summary>
        public static EntityRef Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default)
        {
            var certificate = Entities.Get<Certificate>(context, id, behavior, CacheAccess.Read);
            if (certificate == null)
                return new CertificateRef(id);

            return new CertificateRef(certificate);
        }

        #endregion
    }
}
