using System;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// represents an entitled package (effective packages include those packages, the package has
    /// access to)
    /// </summary>
    [RestResource(Type = RestResourceType.Complex)]
    public class EffectivePackage
    {
        /// <summary>
        /// the package, which is really accessed
        /// </summary>
        [RestProperty]
        public Package Package { get; }

        /// <summary>
        /// the grant stage
        /// </summary>
        [RestProperty]
        public PackageEntitlementStage Stage { get; }

        /// <summary>
        /// true, if the grant was inherited from another identity
        /// </summary>
        [RestProperty]
        public bool Inherited { get; }

        /// <summary>
        /// true, if the package is managed by an LDAP directory
        /// </summary>
        [RestProperty]
        public bool Managed { get; }

        /// <summary>
        /// internal constructor
        /// </summary>
        /// <param name="package"></param>
        /// <param name="stage"></param>
        /// <param name="inherited"></param>
        /// <param name="managed"></param>
        internal EffectivePackage(Package package, PackageEntitlementStage stage, bool inherited, bool managed)
        {
            Package = package;
            Stage = stage;
            Inherited = inherited;
            Managed = managed;
        }
    }

    /// <summary>
    /// represents an entitled package (effective packages include those packages, the package has
    /// access to)
    /// </summary>
    [RestResource(Type = RestResourceType.Complex)]
    public class EffectiveDeployment
    {
        /// <summary>
        /// the package, which is really accessed
        /// </summary>
        [RestProperty]
        public Deployment Deployment { get; }

        /// <summary>
        /// true, if the grant was inherited from another identity
        /// </summary>
        [RestProperty]
        public bool Inherited { get; }

        /// <summary>
        /// the grant stage
        /// </summary>
        [RestProperty]
        public PackageEntitlementStage Stage { get; }

        /// <summary>
        /// true, if the package is managed by an LDAP directory
        /// </summary>
        [RestProperty]
        public bool Managed { get; }

        /// <summary>
        /// internal constructor
        /// </summary>
        /// <param name="deployment"></param>
        /// <param name="stage"></param>
        /// <param name="inherited"></param>
        /// <param name="managed"></param>
        internal EffectiveDeployment(Deployment deployment, PackageEntitlementStage stage, bool inherited, bool managed)
        {
            Deployment = deployment;
            Stage = stage;
            Inherited = inherited;
            Managed = managed;
        }
    }
}
