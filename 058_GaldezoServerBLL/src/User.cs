/*
 * Defines an abstract user identity exposed over REST, whose profile properties by default return
 * null and either throw NotSupportedException or silently ignore writes, so subclasses override
 * only what their backing store supports. Operations use Find to reach an enclosing identity
 * source for the password policy, or an enclosing zone whose workspace cache leads to the user's
 * logged-on device sessions. Password changes run in a fixed order: the public action checks
 * authorization, VerifyPasswordChange applies the policy, and only then does the protected
 * overload, which subclasses must implement, perform the change.
 */
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using Galdezo.Server.DAL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Galdezo.Cache;

namespace Galdezo.Server.BLL {
    public abstract class User : Identity {
        /// <summary>
        /// Created once in the constructor with a reference to this user and returned unchanged by
        /// the Photo getter.
        /// </summary>
        protected readonly UserPhoto photo;
        public override IdentityType Type => IdentityType.User;
        #region Properties

        /// <summary>
        /// Hides the base member with new; unless a subclass overrides it, reads return null and
        /// writes throw.
        /// </summary>
        [RestProperty]
        public virtual new string UserPrincipalName {
            get => null;
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Write-only, and marked required and non-nullable for REST; the base setter discards the
        /// value.
        /// </summary>
        [RestProperty(Required = true, Nullable = false)]
        public virtual string Password {
            set { }
        }

        [RestProperty]
        public virtual string Description {
            get => null;
            set => throw new NotSupportedException();
        }

        [RestProperty]
        public virtual string JobTitle {
            get => null;
            set => throw new NotSupportedException();
        }

        [RestProperty]
        public virtual string Department {
            get => null;
            set => throw new NotSupportedException();
        }

        [RestProperty]
        public virtual string Company {
            get => null;
            set => throw new NotSupportedException();
        }

        [RestProperty]
        public virtual string Street {
            get => null;
            set => throw new NotSupportedException();
        }

        [RestProperty]
        public virtual string PostalCode {
            get => null;
            set => throw new NotSupportedException();
        }

        [RestProperty]
        public virtual string City {
            get => null;
            set => throw new NotSupportedException();
        }

        [RestProperty]
        public virtual string Country {
            get => null;
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike most properties here, the Mail and Telephone setters accept and drop the value
        /// instead of throwing, so writes succeed with no effect at this level.
        /// </summary>
        [RestProperty(Searchable = true)]
        public virtual string Mail {
            get => null;
            set { }
        }

        [RestProperty]
        public virtual string Telephone {
            get => null;
            set { }
        }

        [RestProperty]
        public virtual string Mobile {
            get => null;
            set => throw new NotSupportedException();
        }

        [RestProperty]
        public virtual string Fax {
            get => null;
            set => throw new NotSupportedException();
        }

        [RestProperty]
        public virtual UserPhoto Photo {
            get => photo;
        }

        [RestProperty]
        public virtual User Manager {
            get => null;
            set => throw new NotSupportedException();
        }

        [RestProperty] public virtual IEnumerable<Group> MemberOf {
            get {
                yield break;
            }
        }

        /// <summary>
        /// Not exposed as a REST property; GetEffectivePackages reads these identifiers, and the
        /// default yields none.
        /// </summary>
        public virtual IEnumerable<string> Memberships {
            get {
                yield break;
            }
        }

        #endregion

        #region Operations

        [RestOperation(Type = RestOperationKind.Function)]
        public PasswordPolicy GetPasswordPolicy() {
            // When no identity source is found, the result is null, which VerifyPasswordChange
            // rejects as having no applicable policy.
            var source = Find<IdentitySource>();
            return source?.PasswordPolicy;
        }

        #endregion


        protected User() {
            photo = new UserPhoto(this);
        }

        /// <summary>
        /// Returns the shared default image unless a subclass supplies the user's own photo bytes.
        /// </summary>
        protected internal virtual byte[] FetchPhoto() => UserPhoto.defaultPhoto;


        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request) {
            foreach (var annotation in base.GetAnnotations(request)) {
                yield return annotation;
            }

            // The permission flags are added only at full metadata level; each flag is the result
            // of Authorized for one permission string on the caller's session.
            if ((request.Metadata) == ODataMetadataLevel.Full) {
                var session = request.Session as EnvironmentContext;
                yield return new RestBooleanAnnotation("http://galdezo.net/annotations/editable", Authorized(session, "identity/user/update"));
                yield return new RestBooleanAnnotation("http://galdezo.net/annotations/changePassword", Authorized(session, "identity/user/credentials"));
                yield return new RestBooleanAnnotation("http://galdezo.net/annotations/resetWorkspace", Authorized(session, "identity/user/workspace/reset"));
            }
        }

        public override IEnumerable<EffectivePackage> GetEffectivePackages(RestRequestContext request) {
            // The list always starts with the user's own ID and the shared users-and-computers
            // identifier, followed by any memberships, and the lookup runs with caching bypassed.
            var memberships = new List<string>() { ID, SystemIdentifiers.UsersAndComputers };
            foreach (var membership in Memberships)
                memberships.Add(membership);
            return GetEffectivePackages(request.Session as EnvironmentContext, memberships.ToArray(), CacheBehavior.Bypass);
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public IEnumerable<Device> GetLoggedOn(RestRequestContext request) {
            var session = request.Session as EnvironmentContext;
            var zone = Find<Zone>();
            // No workspace for this user ID gives an empty sequence.
            var workspace = zone.Workspaces.Get(ID, CacheBehavior.Fresh, CacheAccess.Read);
            if (workspace == null)
                yield break;

            // Tracks parent IDs so a device is yielded once even when the user has several
            // sessions on it; for example, two sessions on one device yield that device once. The
            // ID is recorded before the Device type check.
            var foundDevices = new HashSet<Guid>();
            
            foreach (var deviceSession in DeviceSessions.LoggedOn(session, workspace.ID, CacheBehavior.Valid, CacheAccess.Read)) {
                if (foundDevices.Add(deviceSession.ParentID)) {
                    var device = deviceSession.Parent as Device;
                    if (device != null)
                        yield return device;
                }
            }
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public void ResetWorkspace(RestRequestContext request, bool items = false, bool settings = false) {
            var session = request.Session as EnvironmentContext;
            // Authorization is checked before the workspace is loaded, so a denied caller causes
            // no cache access.
            if (!Authorized(session, "identity/user/workspace/reset")) throw new RestAccessDeniedException();

            var zone = Find<Zone>();
            // Loads the workspace for writing with caching bypassed; if none exists, the
            // null-conditional call makes the reset do nothing.
            zone.Workspaces.Get(ID, CacheBehavior.Bypass, CacheAccess.ReadWrite)?.Reset(items, settings);
        }

        /// <summary>
        /// Verifies the new password according to the password policy of the user's identity source,
        /// and throws an exception if the password does not match the password policy.
        /// </summary>
        public void VerifyPasswordChange (string password, bool currentIsVerified, string target = "password") {
            // Without a verified current password, a user may not change their own credentials;
            // the IDs are compared case-insensitively, so a differently cased own ID is still
            // rejected. Callers changing another user's password pass this check.
            if (!currentIsVerified && EnvironmentContext.Current?.User?.ID?.Equals(ID, StringComparison.OrdinalIgnoreCase) == true) throw new RestBadRequestException("Cannot change own credentials.") { Target = target };

            if (string.IsNullOrEmpty(password)) throw new RestBadRequestException("Cannot change credentials to null.") { Target = target };
            var policy = GetPasswordPolicy();
            if (policy == null) throw new RestBadRequestException("No password policy is applicable for user.") { Target = target };
            // A passing policy test returns normally; every other outcome throws, with Target
            // naming the request field the error refers to.
            if (policy.Test(password)) return; // allow password change
            throw new RestBadRequestException("Password does not match the expected password policy.") { Target = target };
        }

        /// <summary>
        /// Subclasses that can store credentials override this; the public action calls it only
        /// after authorization and policy checks succeed.
        /// </summary>
        protected virtual void ChangePassword (string current, string password) {
            throw new NotSupportedException();
        }
        [RestOperation(Type = RestOperationKind.Action)]
        public void ChangePassword(RestRequestContext request, string current, string password) {
            var session = request.Session as EnvironmentContext;
            if (!Authorized(session, "identity/user/credentials")) throw new RestAccessDeniedException();
            // Passes currentIsVerified as true, so the own-credentials check is skipped here and
            // only the empty-password and policy checks apply; the current password goes unchanged
            // to the protected overload.
            VerifyPasswordChange(password, true);
            ChangePassword(current, password);
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public RemoteControlInfo RemoteControl(RestRequestContext request) {
            var session = request.Session as EnvironmentContext;
            if (!Authorized(session, "identity/user/remoteControl")) throw new RestAccessDeniedException();

            // A missing workspace returns an info object with no devices rather than null.
            var workspace = Find<Zone>().Workspaces.Get(ID, CacheBehavior.Fresh, CacheAccess.Read);
            var info = new RemoteControlInfo();
            if (workspace == null)
                return info;

            var foundDevices = new HashSet<Guid>();

            // Enumerates sessions through the elevated session rather than the caller's own; null
            // or already seen devices are skipped, so each device appears once, carrying the first
            // session found on it.
            foreach (var session2 in DeviceSessions.LoggedOn(session.Elevated, workspace.ID, CacheBehavior.Valid, CacheAccess.Read)) {
                var device = session2.Parent as Device;
                if (device == null || !foundDevices.Add(device.ID)) continue;

                info.Devices.Add(new DeviceRemoteControl {
                    FQDN = device.Network.FQDN,
                    IP = new[]{ device.Network.IP.ToString()},
                    Name = device.Name,
                    ID = device.ID,
                    User = new UserRemoteControl() {
                        SessionID = session2.SessionID,
                        UserName = session2.UserName
                    }
                });  
            }

            return info;
        }
    }
}
