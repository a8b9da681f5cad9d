/*
 * DeploymentAssignment exposes a PackageEntitlement data object as a REST entity: every property
 * reads and writes the wrapped object, and the ID comes from it. New assignments start from
 * defaults in the public constructor, and loaded ones arrive through the internal constructor with
 * their Deployment. Setting Deployment_ copies the deployment's ID into the Package field. Commit
 * and delete first check authorization for the matching action, then persist through the data
 * object with the elevated context.
 */
using System;
using Galdezo.DAL;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    public partial class DeploymentAssignment : Entity<string>
    {
        private readonly PackageEntitlement dal;

        public override string ID { get { return dal.ID; } }

        private Deployment parent;

        [RestProperty(Required=true, Nullable=false, Access = RestPropertyAccessFlags.Default)]
        public Identity Identity
        {
            get { return dal.Identity; }
            set
            {
                // Only context and device-collection identities are accepted. Any other type is
                // rejected before the data object is touched, so a rejected value leaves the
                // stored identity unchanged.
                switch (value.Type)
                {
                    case IdentityType.Context:
                    case IdentityType.DeviceCollection:
                        break;

                    default: 
                        throw new ArgumentException("The identity reference must be a device group or a context", "identity");
                }
                    
                dal.Identity = value;
            }
        }

        [RestProperty]
        public IdentityRef IdentityRef
        {
            get { return dal.IdentityRef; }
        }

        [RestProperty]
        public PackageEntitlementStage Stage
        {
            get { return dal.Stage; }
            set { dal.Stage = value; }
        }

        /// <summary>
        /// Set only by the internal constructor or Deployment_, so a publicly constructed instance
        /// has no parent until Deployment_ is assigned.
        /// </summary>
        public override IEntity Parent
        {
            get { return parent; }
        }

        protected internal override AuthorizationType Authorization
        {
            get { return AuthorizationType.Parent; }
        }

        internal Deployment Deployment_
        {
            get { return parent; }
            set
            {
                parent = value;
                // Keeps the stored foreign key in step with the in-memory parent, so the Package
                // field always follows the last deployment assigned.
                dal.Package = value.ID;
            }
        }

        public DeploymentAssignment()
        {
            // These defaults apply only to assignments created here; the internal constructor
            // keeps whatever the loaded data object holds.
            dal = new PackageEntitlement()
            {
                Approver = false,
                Publish = PackageEntitlementPublish.Hidden,
                Stage = PackageEntitlementStage.Production
            };
        }

        internal DeploymentAssignment(Deployment parent, PackageEntitlement dal)
        {
            this.parent = parent;
            this.dal = dal;
        }

        protected override void InternalCommit(EnvironmentContext context)
        {
            // A data object that has never been saved is checked against "create", and anything
            // already persisted against "edit".
            if(!Authorized(context, dal.ObjectState == DataObjectState.New ? "create" : "edit"))
            {
                throw new RestAccessDeniedException();
            }

            dal.Commit(context.Elevated);
        }

        protected override void InternalDelete(EnvironmentContext context)
        {
            if(!Authorized(context, "delete"))
            {
                throw new RestAccessDeniedException();
            }

            try
            {
                dal.Delete(context.Elevated);
            }
            catch(DalReferencedException)
            {
                throw new RestResourceReferencedException("The deployment assignment is referenced by one or more device enrollments");
            }
        }
    }
}
