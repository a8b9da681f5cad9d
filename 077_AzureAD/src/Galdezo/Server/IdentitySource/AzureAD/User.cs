/*
 * Wraps an Azure.User as a read-only BLL.User. Each profile getter reads a field of the wrapped
 * Azure object, and every setter throws NotImplementedException. Manager, group memberships and
 * photo lookups go to the owning Provider using the user's Azure ID. Authorization refuses to
 * modify, create or delete users.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Server.IdentitySource.AzureAD
{
    public class User : BLL.User
    {
        /// <summary>
        /// Internal so that Group.Write can read the user's Azure ID when adding or removing this
        /// user as a group member.
        /// </summary>
        internal readonly Azure.User       AzureUser;
        private readonly Provider          provider;
        private readonly String            qualifiedId;
        public override   String           ID                                                                                                                    { get { return qualifiedId; } }
        /// <summary>
        /// Name and UserPrincipalName both return the UPN. The Azure ID appears only inside the
        /// qualified ID.
        /// </summary>
        public override   String           Name                                                                                                                  { get { return AzureUser.UPN; } set { throw new NotImplementedException(); } }
        public override   String           UserPrincipalName                                                                                                     { get { return AzureUser.UPN; } set { throw new NotImplementedException(); } }
        public override   String           DisplayName                                                                                                           { get { return AzureUser.DisplayName; } set { throw new NotImplementedException(); } }
        public override   BLL.IEntity      Parent                                                                                                                { get { return provider; } }
        public override   String           JobTitle                                                                                                              { get { return AzureUser.JobTitle; } set { throw new NotImplementedException(); } }
        public override   String           Department                                                                                                            { get { return AzureUser.Department; } set { throw new NotImplementedException(); } }
        public override   String           Street                                                                                                                { get { return AzureUser.Street; } set { throw new NotImplementedException(); } }
        public override   String           PostalCode                                                                                                            { get { return AzureUser.PostalCode; } set { throw new NotImplementedException(); } }
        public override   String           City                                                                                                                  { get { return AzureUser.City; } set { throw new NotImplementedException(); } }
        public override   String           Country                                                                                                               { get { return AzureUser.Country; } set { throw new NotImplementedException(); } }
        public override   String           Mail                                                                                                                  { get { return AzureUser.Mail; } set { throw new NotImplementedException(); } }

        public override String Telephone
        {
            // Only the first phone is exposed: Phones {"a", "b"} gives "a". A null or empty array
            // gives null instead of throwing.
            get { return AzureUser.Phones == null || AzureUser.Phones.Length==0 ? null : AzureUser.Phones[0]; }
            set { throw new NotImplementedException(); }
        }

        public override   String           Mobile                                                                                                                { get { return AzureUser.Mobile; } set { throw new NotImplementedException(); } }
        /// <summary>
        /// The provider's result is cast with "as", so a manager that is not a BLL.User comes back
        /// as null.
        /// </summary>
        public override   BLL.User         Manager                                                                                                               { get { return provider.GetManagerIdentity(AzureUser.ID) as BLL.User; } set { throw new NotImplementedException(); } }
        /// <summary>
        /// EntityType.User tells the provider what kind of object the Azure ID refers to. Group
        /// passes EntityType.Group to the same methods.
        /// </summary>
        public override   IEnumerable<BLL.Group> MemberOf { get { return provider.GetMemberGroups(EntityType.User, AzureUser.ID); } }
        public override IEnumerable<String> Memberships { get { return provider.GetMembershipNames(EntityType.User, AzureUser.ID); } }

        internal User(Provider provider, Azure.User user)
        {
            this.provider = provider;
            AzureUser = user;
            // Has the same "providerName@guid" form as Group IDs. For example, a provider named
            // "aad" gives "aad@" followed by the Guid. Interning lets equal IDs share one string.
            qualifiedId = String.Intern(this.provider.Name + "@" + AzureUser.ID.ToString());
        }

        /// <summary>
        /// When photos are disabled on the provider, the base implementation is used. Otherwise the
        /// photo is fetched from the provider by the user's Azure ID.
        /// </summary>
        protected override byte[] FetchPhoto()
        {
            if(provider.Photos==UserPhoto.Disabled)
                return base.FetchPhoto();
            return provider.GetUserPhoto(AzureUser.ID);
        }

        /// <summary>
        /// Modify, Create and Delete are refused whatever the environment, which matches the
        /// setters that all throw. Any other action is passed to the base check.
        /// </summary>
        protected override Boolean IsAuthorized(BLL.EnvironmentContext environment, String action)
        {
            if(action.Equals("Modify") || action.Equals("Create"))
                return false;
            if(action.Equals("Delete"))
                return false;
            return base.IsAuthorized(environment, action);
        }
    }
}
