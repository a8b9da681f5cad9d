/*
 * Wraps a directory user as a server-side user, reading attributes straight from the
 * Galdezo.Ldap.User captured at construction. Almost every setter throws NotImplementedException;
 * DisplayName silently ignores writes and Password forwards to the provider. Manager, MemberOf,
 * Memberships and live photos query the directory through the provider on every access, so
 * repeated reads repeat the lookup. The key passed to those queries is fixed at construction from
 * the provider's IDFormat.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;
using Galdezo.Ldap;
using Galdezo.Server.BLL;

namespace Galdezo.Server.IdentitySource.Ldap
{
    public class User : Galdezo.Server.BLL.User
    {
        private readonly Galdezo.Ldap.User user;
        private readonly Provider provider;
        /// <summary>
        /// Public identity string in the form providerName@key.
        /// </summary>
        private readonly string id;
        /// <summary>
        /// Directory key used for all provider callbacks: either the user's ID or its Name.
        /// </summary>
        private readonly string pid;

        public override string ID { get { return id; } }

        internal string ObjectKey { get { return pid; } }

        public override string Name {
            get
            {
                return user.Name;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override string UserPrincipalName
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.UPN;
            }
        }

        /// <summary>
        /// Writes are discarded without error, unlike the other read-only attributes.
        /// </summary>
        public override string DisplayName
        {
            set
            {
            }
            get
            {
                return user.DisplayName;
            }
        }

        public override IEntity Parent { get { return provider; } }

        /// <summary>
        /// Passes user.ID rather than ObjectKey, with no current password. The bool result is
        /// discarded, so when writes are disabled the set does nothing and reports no error;
        /// ChangePassword below turns a false result into an exception instead.
        /// </summary>
        public override string Password
        {
            set
            {
                provider.SetPassword(user.ID.ToString(), value, null);
            }
        }

       public override string Description
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.Description;
            }
        }

        public override string JobTitle
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.JobTitle;
            }
        }

        public override string Department
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.Department;
            }
        }

        public override string Company
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.Company;
            }
        }

        public override string Street
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.Street;
            }
        }

        public override string PostalCode
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.PostalCode;
            }
        }

        public override string City
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.City;
            }
        }

        public override string Country
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.Country;
            }
        }

        public override string Mail
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.Mail;
            }
        }

        public override string Telephone
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.Telephone;
            }
        }

        public override string Mobile
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.Mobile;
            }
        }

        public override string Fax
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return user.Fax;
            }
        }

        /// <summary>
        /// Each read runs a directory lookup and returns null when the result is not a user.
        /// </summary>
        public override Galdezo.Server.BLL.User Manager
        {
            set
            {
                throw new NotImplementedException();
            }
            get
            {
                return provider.FindIdentity(ObjectKey) as Galdezo.Server.BLL.User;
            }
        }

        /// <summary>
        /// Direct groups only; Memberships below is transitive and returns IDs.
        /// </summary>
        public override IEnumerable<Galdezo.Server.BLL.Group> MemberOf { get { return provider.GetGroups(DirectoryObjectType.User, ObjectKey); } }

        public override IEnumerable<string> Memberships { get { return provider.GetMembershipIds(DirectoryObjectType.User, ObjectKey); } }

        /// <summary>
        /// Example: for a provider named "corp" with IDFormat Name and a user named "user1", pid is
        /// "user1" and id is "corp@user1". Interning makes equal IDs share one string instance.
        /// </summary>
        internal User(Provider provider, Galdezo.Ldap.User data) : base()
        {
            this.provider = provider;
            user = data;
            pid = provider.IDFormat == IDProperty.ID ? user.ID.ToString() : user.Name;
            id = String.Intern(provider.Name + "@" + pid);
        }

        /// <summary>
        /// Cached returns the bytes loaded with the entry without a query. Enabled asks the
        /// provider and yields null on any failure. Any other mode defers to the base behaviour.
        /// </summary>
        protected override byte[] FetchPhoto()
        {
            switch (provider.Photos)
            {
                case UserPhoto.Cached:return user.Photo;
                case UserPhoto.Enabled:return provider.FetchPhotoBytes(ObjectKey);
                default:
                    return base.FetchPhoto();
            }
        }

        /// <summary>
        /// Activate and Deactivate are always denied. ChangePassword is denied only when writes are
        /// Disabled, so Passwords mode still defers to the base check.
        /// </summary>
        protected override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            switch (action)
            {
                case "Activate":
                case "Deactivate":return false;
                case "ChangePassword":
                    if (provider.WriteMode == WriteMode.Disabled)
                        return false;
                    return base.IsAuthorized(environment, action);
                default: return base.IsAuthorized(environment, action);
            }
        }

        /// <summary>
        /// Uses ObjectKey and the caller's current password, and turns a false result into an
        /// InvalidOperationException.
        /// </summary>
        protected override void ChangePassword(string current, string password)
        {
            if (!provider.SetPassword(ObjectKey, password, current))
                throw new InvalidOperationException("Unable to change password");
        }
    }
}
