/*
 * Acts as the REST entry point for one zone: every resource property and most operations read live
 * from or forward to the held Zone, so the API tree under the root is the zone's own data. The
 * system object, the workspace of the current session and the version string are the exceptions
 * that come from elsewhere. Annotations come from the zone as well, while patch, set and delete
 * are all refused, so the root itself never changes through the API.
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest;
using Galdezo.WebServer;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public partial class ServiceRoot : IRestEntity<Guid>, IRestEntity, IRestExtendable
    {
        /// <summary>
        /// Formatted once when the type is first used, so every GetVersion call returns the same
        /// string.
        /// </summary>
        private static readonly string version = RuntimeVersion.Format();

        /// <summary>
        /// Set only by the constructor and read by nearly every member; nothing here checks it for
        /// null.
        /// </summary>
        private readonly Zone zone;

        internal ServiceRoot(Zone zone)
        {
            this.zone = zone;
        }

        /// <summary>
        /// The string ID and the Guid ID both read the zone's ID on each call, so the root shares
        /// its zone's identity.
        /// </summary>
        string IRestEntity.ID
        {
            get
            {
                return zone.ID.ToString();
            }
        }

        public Zone Zone
        {
            get
            {
                return zone;
            }
        }

        [RestProperty]
        public Guid ID
        {
            get
            {
                return zone.ID;
            }
        }

        /// <summary>
        /// The zone's license, live, so changes from the license operations below show up on the
        /// next read.
        /// </summary>
        [RestProperty]
        public GaldezoLicense License
        {
            get
            {
                return zone.License;
            }
        }

        /// <summary>
        /// Each collection property returns the zone's own collection object on every get; nothing
        /// is cached or copied here.
        /// </summary>
        [RestProperty]
        public Agents Agents
        {
            get
            {
                return zone.Agents;
            }
        }

        [RestProperty]
        public Contents Contents
        {
            get
            {
                return zone.Contents;
            }
        }

        [RestProperty]
        public Tags Tags
        {
            get
            {
                return zone.Tags;
            }
        }

        [RestProperty]
        public IdentitySources IdentitySources
        {
            get
            {
                return zone.IdentitySources;
            }
        }

        [RestProperty]
        public IdentityProviders IdentityProviders
        {
            get
            {
                return zone.IdentityProviders;
            }
        }

        [RestProperty]
        public Identities Identities
        {
            get
            {
                return zone.Identities;
            }
        }

        [RestProperty]
        public Contacts Contacts
        {
            get
            {
                return zone.Contacts;
            }
        }

        [RestProperty]
        public Users Users
        {
            get
            {
                return zone.Users;
            }
        }

        [RestProperty]
        public Groups Groups
        {
            get
            {
                return zone.Groups;
            }
        }

        [RestProperty]
        public Packages Packages
        {
            get
            {
                return zone.Packages;
            }
        }

        [RestProperty]
        public Deployments Deployments
        {
            get
            {
                return zone.Deployments;
            }
        }

        [RestProperty]
        public Policies Policies
        {
            get
            {
                return zone.Policies;
            }
        }

        /// <summary>
        /// Published under the name Permissions though the zone member is EntityPermissions.
        /// </summary>
        [RestProperty]
        public EntityPermissions Permissions
        {
            get
            {
                return zone.Permissions;
            }
        }

        [RestProperty]
        public Contexts Contexts
        {
            get
            {
                return zone.Contexts;
            }
        }

        [RestProperty]
        public Settings Settings
        {
            get
            {
                return zone.Settings;
            }
        }

        [RestProperty]
        public Views Views
        {
            get
            {
                return zone.Views;
            }
        }

        [RestProperty]
        public Variables Variables
        {
            get
            {
                return zone.Variables;
            }
        }

        [RestProperty]
        public MailServers MailServers
        {
            get
            {
                return zone.MailServers;
            }
        }

        /// <summary>
        /// Published as Collections; the items are device collections of the zone.
        /// </summary>
        [RestProperty]
        public DeviceCollections Collections
        {
            get
            {
                return zone.Collections;
            }
        }

        [RestProperty]
        public Devices Devices
        {
            get
            {
                return zone.Devices;
            }
        }

        [RestProperty]
        public Licenses Licenses
        {
            get
            {
                return zone.Licenses;
            }
        }

        [RestProperty]
        public Authenticators Authenticators
        {
            get
            {
                return zone.Authenticators;
            }
        }

        [RestProperty]
        public Connectors Connectors
        {
            get
            {
                return zone.Connectors;
            }
        }

        [RestProperty]
        public Credentials Credentials
        {
            get
            {
                return zone.Credentials;
            }
        }

        [RestProperty]
        public Tasks Tasks
        {
            get
            {
                return zone.Tasks;
            }
        }

        [RestProperty]
        public ScheduledTasks ScheduledTasks
        {
            get
            {
                return zone.ScheduledTasks;
            }
        }

        /// <summary>
        /// System updates of this zone; staging and installing them is done by the server classes.
        /// </summary>
        [RestProperty]
        public SystemUpdates SystemUpdates
        {
            get
            {
                return zone.SystemUpdates;
            }
        }

        [RestProperty]
        public Teams Teams
        {
            get
            {
                return zone.Teams;
            }
        }

        [RestProperty]
        public Themes Themes
        {
            get
            {
                return zone.Themes;
            }
        }

        [RestProperty]
        public Events Events
        {
            get
            {
                return zone.Events;
            }
        }

        [RestProperty]
        public Certificates Certificates
        {
            get
            {
                return zone.Certificates;
            }
        }

        [RestProperty]
        public MailTemplates MailTemplates
        {
            get
            {
                return zone.MailTemplates;
            }
        }

        /// <summary>
        /// Servers of the zone; the System property below is the single system object, the same for
        /// every zone.
        /// </summary>
        [RestProperty]
        public Servers Servers
        {
            get
            {
                return zone.Servers;
            }
        }

        /// <summary>
        /// Comes from Database, not from the zone, so every root returns the same object.
        /// </summary>
        [RestProperty]
        public BLL.System System
        {
            get
            {
                return Database.System;
            }
        }

        /// <summary>
        /// Only a session whose zone is this root's zone gets its workspace; no request, no
        /// EnvironmentContext or another zone gives null.
        /// </summary>
        [RestProperty]
        public Workspace Workspace
        {
            get
            {
                EnvironmentContext context = RestRequestContext.Current?.Session as EnvironmentContext;

                if (context == null || context.Zone != zone)
                    return null;

                return context.Workspace;
            }
        }

        /// <summary>
        /// Get-only with no setter and not set in the constructor shown here.
        /// </summary>
        [RestProperty]
        public Reports Reports
        {
            get;
        }

        RestExtensionManager IRestExtendable.Extensions
        {
            get;
        }

        /// <summary>
        /// Needs no request and returns the value cached in the static field.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Function)]
        public string GetVersion()
        {
            return version;
        }

        /// <summary>
        /// Looked up with the system context and default cache behaviour, so the result is the same
        /// whichever zone the root belongs to; only a minimal reference is returned.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Function)]
        public EntityRef GetServer()
        {
            return EntityRef.Get(EnvironmentContext.System, EntityType.Server, Database.ServerID, EntityRefType.Minimal, Galdezo.Cache.CacheBehavior.Default);
        }

        /// <summary>
        /// This and the license operations below pass the request to the zone, which does the work
        /// and any checks.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Action)]
        public string CreateLicenseRequest(RestRequestContext request)
        {
            return zone.CreateLicenseRequest(request);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public void InstallLicenseResponse(RestRequestContext request, string response)
        {
            zone.InstallLicenseResponse(request, response);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public Task InstallLicense(RestRequestContext request, string key)
        {
            return zone.InstallLicense(request, key);
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public GaldezoLicenseReport GetLicenseReport(RestRequestContext request)
        {
            return zone.GetLicenseReport(request);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public Task RefreshLicense(RestRequestContext request)
        {
            return zone.RefreshLicense(request);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public void RemoveLicense(RestRequestContext request)
        {
            zone.RemoveLicense(request);
        }

        /// <summary>
        /// Uses the zone's explicit IRestEntity implementation, so the root carries the zone's
        /// annotations.
        /// </summary>
        IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request)
        {
            return ((IRestEntity)zone).GetAnnotations(request);
        }

        // The service root only leads to the zone's collections and operations; it is not changed itself.
        IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input)
        {
            throw new RestMethodNotSupportedException();
        }

        /// <summary>
        /// Segments can't be replaced either, and the root can't be deleted.
        /// </summary>
        void IRestEntity.Set(RestRequestContext request, string segment, IRestEntity input)
        {
            throw new RestMethodNotSupportedException();
        }

        void IRestEntity.Delete(RestRequestContext request)
        {
            throw new RestMethodNotSupportedException();
        }
    }
}
