/*
 * Exposes server records and their content status as REST resources. ServerContentSummary copies
 * content sync counts either from a status object or from a five-element array. Server keeps the
 * parsed IP and Version beside their string forms in the record, and loads them once in Initialize
 * for records that already exist. It derives an RPC address from the URL when none is stored.
 * Server also guards the local server against listing and deletion, and leaves reload and content
 * status to overrides. ServerRegistrationResult carries the IDs and secret returned when a server
 * registers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Common;
using Galdezo.Server.BLL.TaskHandlers;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class ServerContentSummary
    {
        /// <summary>
        /// Copies every count unchanged except UpdatedAt, where DateTime.MinValue stands for "never
        /// updated" and becomes null.
        /// </summary>
        internal ServerContentSummary(ContentSyncStatus status)
        {
            this.Queued = status.Queued;
            this.InProgress = status.InProgress;
            this.Available = status.Available;
            this.Unavailable = status.Unavailable;
            this.Total = status.Total;
            this.UsedSize = status.UsedSize;
            this.TotalSize = status.TotalSize;
            this.UpdatedAt = status.UpdatedAt == DateTime.MinValue ? null : new DateTime?(status.UpdatedAt);
        }

        /// <summary>
        /// Expects at least five values: queued, in progress, available, used size and total size,
        /// in that order; the counts are narrowed to int and Unavailable is always 0.
        /// </summary>
        internal ServerContentSummary(long[] status)
        {
            this.Queued = (int)status[0];
            this.InProgress = (int)status[1];
            this.Available = (int)status[2];
            this.Unavailable = 0;
            // Total is the sum of the first three values, so queued 2, in progress 3 and available
            // 5 give 10.
            this.Total = (int)(status[0] + status[1] + status[2]);
            this.UsedSize = status[3];
            this.TotalSize = status[4];
            // Stamped with the current UTC time, since the array carries no update time.
            this.UpdatedAt = DateTime.UtcNow;
        }



        [RestProperty]
        public int Queued { get; }
        [RestProperty]
        public int InProgress { get; }
        [RestProperty]
        public int Available { get; }
        [RestProperty]
        public int Unavailable { get; }
        [RestProperty]
        public int Total { get; }
        [RestProperty]
        public long UsedSize { get; }
        [RestProperty]
        public long TotalSize { get; }
        [RestProperty]
        public DateTime? UpdatedAt { get; }
    }
    public class Server : Entity<Guid, DAL.Server>, IEntity, IEntityName
    {
        /// <summary>
        /// Parsed copies of data.IP and data.Version, filled by Initialize or by the setters; for a
        /// new record they stay null until set.
        /// </summary>
        IPAddress _IP;
        Version _Version;
        ServerInsights _Insights;

        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public string Name
        {
            get { return data.Name; }
            set { data.Name = value; }
        }
        [RestProperty]
        public ServerType Type
        {
            get { return (ServerType)data.Type; }
        }
        [RestProperty]
        public bool Maintenance
        {
            get { return data.Maintenance; }
            set { data.Maintenance = value; }
        }
        [RestProperty(Searchable = true, Access = RestPropertyAccessFlags.Read)]
        public string FQDN
        {
            get { return data.FQDN; }
            set { data.FQDN = value; }
        }
        [RestProperty(Access = RestPropertyAccessFlags.Read)]
        public IPAddress IP
        {
            get
            {
                return _IP;
            }
            set
            {
                // Keeps the parsed address and the stored string in step; the string is written
                // only through this setter.
                _IP = value;
                data.IP = value.ToString();
            }
        }
        [RestProperty(Searchable = true, Access=RestPropertyAccessFlags.Read)]
        public Version Version
        {
            get
            {
                return _Version;
            }
            set
            {
                _Version = value;
                data.Version = value.ToString();
            }
        }
        [RestProperty(Access = RestPropertyAccessFlags.Read)]
        public string URL
        {
            get { return data.URL; }
            set { data.URL = value; }
        }
        [RestProperty(Access = RestPropertyAccessFlags.Read)]
        public string RPC
        {
            get {
                // With no stored RPC address, one is built from URL: an http scheme stays http,
                // any other scheme becomes https, host and port are kept, and the path becomes
                // /api/rpc.json.
                if (string.IsNullOrWhiteSpace(data.RPC)) {
                    Uri uri = new Uri(URL);
                    return (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ? "http://" : "https://") + uri.GetComponents(UriComponents.HostAndPort, UriFormat.Unescaped) + @"/api/rpc.json";
                    
                }
                return data.RPC;
            }
            set { data.RPC = value; }
        }
        [RestProperty(Searchable = true)]
        public string Description
        {
            get { return data.Description; }
            set { data.Description = value; }
        }
        [RestProperty]
        public Settings Settings
        {
            get
            {
                // Settings are resolved for this server together with the system ID, at server
                // placement.
                return Settings.Instance(new[] { ID, Database.System.ID }, SettingPlacement.Server);
            }
        }
        public override IEntity Parent
        {
            get
            {
                // A parent equal to the system ID means the server sits directly under the system;
                // otherwise the parent is loaded as a Zone with elevated rights.
                if (data.Parent.Equals(Database.System.ID))
                    return Database.System;
                return Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, data.Parent);
            }
        }
        [RestProperty]
        public ServerInsights Insights {
            get { return _Insights; }
            private set { _Insights = value; }
        }
        // For internal use only
        internal Guid ParentID
        {
            get { return data.Parent; }
            set { data.Parent = value; }
        }

        internal Server(DAL.Server o) : base(o)
        {
            // Only existing records are parsed, because a new record may not hold an IP or version
            // string yet.
            if (this.data.ObjectState != DataObjectState.New)
                Initialize();
        }

        /// <summary>
        /// Verifies whether the current user possesses authorization for this
        /// object to complete the specified action.
        /// </summary>
        /// <param name="action">One of the constants defined in PermissionActions.</param>
        /// <returns>true, if authorized, false otherwise.</returns>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // The server running this code is never returned by a list action, whatever the
            // caller's permissions.
            if (ID.Equals(Database.ServerID) && action.Equals(PermissionActions.List))
                return false;
            return base.IsAuthorized(environment, action);
        }
        /// <summary>
        /// Initializes certain caches to their initial value.
        /// </summary>
        protected void Initialize()
        {
            // Parse throws on malformed stored values, so such a record fails at construction.
            _IP = IPAddress.Parse(data.IP);       
            _Version = Version.Parse(data.Version);
            this.Insights = EntityInsights.Instance<ServerInsights>(ID);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public Task VerifyContent(RestRequestContext request, VerifyContentFlags flags = VerifyContentFlags.None)
        {
            var env = request.Session as EnvironmentContext;
            // The verification task runs in the zone of the caller's session, not in this server's
            // parent.
            return TaskHandlers.VerifyContent.Create(env, env.Zone, this, flags);
        }

        /// <summary>
        /// The base server refuses reloads; only overrides in derived server types start a reload
        /// task.
        /// </summary>
        internal virtual Task TriggerTaskReload(EnvironmentContext env, bool webServer = false, bool storage = false) {
            throw new RestAccessDeniedException();
        }

        /// <summary>
        /// The state of the content replicated to this server; only primary servers and satellites keep one.
        /// </summary>
        public virtual ServerContentSummary GetContentStatus(RestRequestContext request) {
            // The base server has no content state to report.
            throw new RestMethodNotSupportedException();
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public Task Reload(RestRequestContext request, bool webServer = false, bool storage = false)
        {
            // The session is passed as an EnvironmentContext; null is passed if the session is of
            // another type.
            return TriggerTaskReload(request.Session as EnvironmentContext, webServer, storage);
        }

        /// <summary>
        /// Deletes the object from the database.
        /// </summary>
        protected override void InternalDelete(EnvironmentContext context)
        {
            // The local server can never be deleted; a server still referenced elsewhere is
            // reported by name.
            if(ID.Equals(Database.ServerID) || !Authorized(context, PermissionActions.Delete))
                throw new RestAccessDeniedException();
            try
            {
                DAL.Servers.Remove(ID);
            }
            catch (DalException e)
            {
                if (e is DalReferencedException)
                    throw new RestResourceReferencedException(Name);
                throw;
            }
        }

        /// <summary>
        /// Commits an object, inserting or updating the database record.
        /// </summary>
        /// <param name="state">State.</param>
        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // A new server cannot be placed directly under the system, which Parent treats as a
            // valid parent only for existing records.
            if (state == DataObjectState.New && data.Parent.Equals(Database.System.ID))
                throw new RestAccessDeniedException(Properties.Resources.ServerParentMessage);
            if(!Authorized(context, state == DataObjectState.New ? PermissionActions.Create : PermissionActions.Edit))
                throw new RestAccessDeniedException();
            try
            {
                if(state == DataObjectState.New)
                    DAL.Servers.Add(data);
                else DAL.Servers.Modify(data);
            }
            catch (DalException e)
            {
                if(e is DalDuplicateException)
                    throw new RestDuplicateResourceException(Properties.Resources.ServerDuplicateMessage);
                throw;
            }
        }
    }

    [RestResource(Type = RestResourceType.Complex)]
    public class ServerRegistrationResult
    {
        /// <summary>
        /// Created only inside this assembly, which also sets each property.
        /// </summary>
        internal ServerRegistrationResult() {
        }

        [RestProperty]
        public Guid ServerID { get; internal set; }
        [RestProperty]
        public Guid ZoneID { get; internal set; }
        /// <summary>
        /// Secret issued to the registered server, returned as raw bytes.
        /// </summary>
        [RestProperty]
        public byte[] Secret { get; internal set; }
    }
}
