/*
 * Wraps a data-layer action record as a REST entity and carries its settings as an in-memory
 * dictionary: the dictionary is parsed from the record's JSON string when an existing record is
 * loaded and written back only in InternalCommit. Access checks run through the base entity's
 * Authorized, with Authorization set to Parent and Parent resolving to the owning ActionSet. Move
 * and Copy overloads all funnel into the EnvironmentContext versions, which call the DAL and then
 * commit. ToContent builds a downloadable .rdp connection file for "rdp" actions, and Execute
 * branches on Type to produce an ActionResult, or null when nothing applies.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Galdezo.Json;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.Connector;

namespace Galdezo.Server.BLL
{
    public class Action : Entity<Guid, DAL.Action>, IEntity, IRestEntity, IEntityName
    {
        /// <summary>
        /// Reports Parent authorization to the base entity; Parent below resolves the owning
        /// ActionSet through an elevated context.
        /// </summary>
        protected internal override AuthorizationType Authorization
            => AuthorizationType.Parent;

        [RestProperty(Required = true, Nullable = false)]
        public string Name
        {
            get { return data.Name; }
            set { data.Name = value; }
        }

        /// <summary>
        /// Readable and writable only at creation per its access flags; ToContent and Execute
        /// compare it case-insensitively to pick their branch.
        /// </summary>
        [RestProperty(Required = true, Nullable = false, Access = RestPropertyAccessFlags.Read | RestPropertyAccessFlags.Create)]
        public string Type
        {
            get { return data.Type; }
            set { data.Type = value; }
        }

        [RestProperty]
        public bool Enabled
        {
            get { return data.Enabled; }
            set { data.Enabled = value; }
        }

        /// <summary>
        /// Read-only here; the position changes only through Move, which hands it to
        /// DAL.Actions.Move.
        /// </summary>
        [RestProperty]
        public int Position
            => data.Position;

        [RestProperty]
        public bool IgnoreErrors
        {
            get { return data.IgnoreErrors; }
            set { data.IgnoreErrors = value; }
        }

        /// <summary>
        /// Stored as a byte in the record, so ActionContext values must fit in a byte to
        /// round-trip.
        /// </summary>
        [RestProperty]
        public ActionContext Context
        {
            get { return (ActionContext)data.Context; }
            set { data.Context = (byte)value; }
        }

        /// <summary>
        /// Changes here persist only when InternalCommit serializes them into data.Settings; it
        /// stays null for new records, for an empty stored string, or when the parsed JSON is not a
        /// Dictionary&lt;string, object&gt;.
        /// </summary>
        [RestProperty]
        public Dictionary<string, object> Settings { get; set; }

        /// <summary>
        /// Uses the elevated form of the ambient context when one exists and reads the ActionSet
        /// keyed by data.Parent from the cache.
        /// </summary>
        public override IEntity Parent
            => Entities.Get<ActionSet>(EnvironmentContext.Current?.Elevated, data.Parent, CacheBehavior.Default, CacheAccess.Read);

        internal Guid ParentID
        {
            get { return data.Parent; }
            set { data.Parent = value; }
        }

        /// <summary>
        /// The getter finds the collection by this action's ID. The setter attaches the given
        /// collection to this action and commits it at once, independent of whether the action
        /// itself is committed.
        /// </summary>
        [RestProperty]
        public FilterCollectionEntity Filters
        {
            get { return FilterCollections.Get(data.ID, CacheBehavior.Default, CacheAccess.Default); }
            set 
            { 
                // A collection whose ParentID is already set, for example one attached to another
                // action, is rejected rather than re-parented.
                if (!value.ParentID.Equals(Guid.Empty))
                    throw new ArgumentException("Action filter collections from this side are one-way only", "value");
                value.ParentID = ID;
                value.Commit();
            }
        }

        /// <summary>
        /// Keyed by the action ID; Execute reads the "credential" and "server" attributes from
        /// here.
        /// </summary>
        [RestProperty]
        public EntityAttributes Attributes
            => EntityAttributes.Instance(data.ID);

        public Action() : base(new DAL.Action())
        {
        }

        /// <summary>
        /// Records still in the New state skip Initialize, so their Settings stays null until
        /// assigned.
        /// </summary>
        internal Action(DAL.Action data) : base(data)
        {
            if (this.data.ObjectState != DataObjectState.New)
                Initialize();
        }

        private void Initialize()
        {
            // De-serialize settings and load into dictionary
            Settings = !string.IsNullOrEmpty(data.Settings) ? JsonSerializer.FromString(data.Settings) as Dictionary<string, object> : null;
        }

        /// <summary>
        /// For the "filters" segment only the collection's ParentID is set and nothing is committed
        /// here; any other entity type for that segment throws NotImplementedException, and other
        /// segments go to the base.
        /// </summary>
        protected internal override void Set(EnvironmentContext context, string segment, IRestEntity entity)
        {
            if (String.Equals(segment, "filters", StringComparison.OrdinalIgnoreCase))
            {
                if (!(entity is FilterCollectionEntity))
                    throw new NotImplementedException();

                (entity as FilterCollectionEntity).ParentID = data.ID;
                return;
            }
            else
                base.Set(context, segment, entity);
        }

        /// <summary>
        /// Requires Modify rather than Delete access; a DalReferencedException becomes a
        /// RestResourceReferencedException and any other DalException is rethrown unchanged.
        /// </summary>
        protected override void InternalDelete(EnvironmentContext context)
        {
            if (!Authorized(context, AccessType.Modify))
                throw new RestAccessDeniedException();

            try
            {
                DAL.Actions.Remove(data.ID);
            }
            catch (DalException ex)
            {
                if (ex is DalReferencedException)
                    throw new RestResourceReferencedException("Currently referenced action cannot be deleted without forcing");
                else
                    throw;
            }
        }

        /// <summary>
        /// Checks authorization and commits the referenced data object.
        /// </summary>
        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // New records need Add access and existing ones need Modify, mirroring the Add/Modify
            // choice below.
            if(!Authorized(context, state == DataObjectState.New ? AccessType.Add : AccessType.Modify))
                throw new RestAccessDeniedException();

            // Serialize settings to data layer 'string settings' field
            data.Settings = this.Settings == null ? null : Galdezo.Json.JsonSerializer.ToString(this.Settings, null);

            if (state == DataObjectState.New)
                DAL.Actions.Add(data);
            else
                DAL.Actions.Modify(data);
        }

        /// <summary>
        /// With no destination this reorders in place: it needs Modify access, asks the DAL to move
        /// the record to the position and commits. With a destination it needs Delete access on
        /// this action, copies it into the destination under its current name, then deletes the
        /// original.
        /// </summary>
        public void Move(EnvironmentContext context, int position = -1, ActionSet destination = null)
        {
            if (destination == null)
            {
                if (!Authorized(context, AccessType.Modify))
                    throw new RestAccessDeniedException();

                DAL.Actions.Move(data, position);
                Commit(context);
                return;
            }

            if (!Authorized(context, AccessType.Delete))
                throw new RestAccessDeniedException();

            // The copy runs before the delete, so a copy that throws (for example denied Modify
            // access on the destination) leaves the original in place.
            Copy(context, position, destination, null);

            Delete(context);
        }

        /// <summary>
        /// Runs with the ambient EnvironmentContext.Current.
        /// </summary>
        public void Move(int position = -1, ActionSet destination = null)
        {
            Move(EnvironmentContext.Current, position, destination);
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public void Move(RestRequestContext request, int position = -1, ActionSet destination = null)
        {
            // The session is cast with "as", so a session that is not an EnvironmentContext
            // reaches Move as a null context.
            Move(request.Session as EnvironmentContext, position, destination);
        }

        public void Copy(int position = -1, ActionSet destination = null, string newName = null)
        {
            Copy(EnvironmentContext.Current, position, destination, newName);
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public void Copy(RestRequestContext request, int position = -1, ActionSet destination = null, string newName = null)
        {
            Copy(request.Session as EnvironmentContext, position, destination, newName);
        }

        /// <summary>
        /// Defaults the destination to the current parent, which duplicates the action within its
        /// own set; authorization is checked on the destination only, and the destination is
        /// committed after the DAL copy.
        /// </summary>
        public void Copy(EnvironmentContext context, int position = -1, ActionSet destination = null, string newName = null)
        {
            if (destination == null)
                destination = Parent as ActionSet;

            if (!destination.Authorized(context, AccessType.Modify))
                throw new RestAccessDeniedException();

            DAL.Actions.Copy(data, position: position, parentId: destination.ID, newName: newName);
            destination.Commit();
        }

        /// <summary>
        /// Only "rdp" actions produce content: Settings is mapped onto ActionContentRDP, and null
        /// comes back when that mapping yields nothing or the type differs.
        /// </summary>
        public ActionContent ToContent(RestRequestContext request)
        {
            if (String.Equals(data.Type, "rdp", StringComparison.OrdinalIgnoreCase))
            {
                var settings = JsonSerializer.FromJSON<ActionContentRDP>(Settings, null);
                if (settings == null)
                    return null;

                // The writer is created with leaveOpen true, so disposing it flushes text but
                // keeps the stream usable for the returned content.
                var ms = new MemoryStream(512);
                using (var sw = new StreamWriter(ms, Encoding.UTF8, 512, true))
                {
                    // With RemoteApp "calc", type is 2, remoteapp is calc, the executable field is
                    // "||calc", and session.arguments is "-rdi -sido -scau". Without RemoteApp and
                    // FullScreen, type is 1 and those fields are empty. Resources entries are
                    // matched exactly: printer, drives, clipboard and defaultprinter, the last
                    // writing "1" or an empty string instead of 0. session.domain comes from the
                    // request's host header, or from the zone's VirtualHost when there is no
                    // request.
                    sw.Write(@"[connection]
server={0}
port={1}
session.bpp=24
type={2}
connection.multimon.enabled={3}
connection.resources.printer.enabled={4}
connection.resources.drives.enabled={5}
connection.resources.printer.default={6}
connection.resources.clipboard.enabled={7}
connection.resources.remoteapp={8}
connection.resources.remoteapp.executable={9}
connection.resources.remoteapp.executable.encoded={10}
connection.rdgateway.enabled={11}
connection.rdgateway.server={12}
authentication.method=vdi
session.domain={13}
session.arguments={14}",
                        settings.Server,
                        settings.Port,
                        !string.IsNullOrWhiteSpace(settings.RemoteApp) || settings.FullScreen ? 2 : 1,
                        settings.MultiMonitor ? 1 : 0,
                        settings.Resources.Contains("printer") ? 1 : 0,
                        settings.Resources.Contains("drives") ? 1 : 0,
                        settings.Resources.Contains("defaultprinter") ? "1" : "",
                        settings.Resources.Contains("clipboard") ? 1 : 0,
                        !string.IsNullOrWhiteSpace(settings.RemoteApp) ? settings.RemoteApp : "",
                        !string.IsNullOrWhiteSpace(settings.RemoteApp) ? "||" + settings.RemoteApp : "",
                        !string.IsNullOrWhiteSpace(settings.RemoteApp) ? 1 : 0,
                        !string.IsNullOrWhiteSpace(settings.RDGateway) ? settings.RDGateway : "",
                        !string.IsNullOrWhiteSpace(settings.RDGateway) ? 1 : 0,
                        request != null ? request.Headers["host"] : Find<Zone>().VirtualHost,
                        !string.IsNullOrWhiteSpace(settings.RemoteApp) ? "-rdi -sido -scau" : ""
                        );
                    sw.Flush();
                }
                // Rewinds to the start so the consumer reads the whole file rather than from the
                // end of what was written.
                ms.Position = 0;
                // Names the file after the action ID with an .rdp extension and stamps it with the
                // current UTC time.
                return new ActionContent(ms, "rdp", $"{data.ID}.rdp", DateTime.UtcNow, true);
            }
            return null;
        }

        /// <summary>
        /// Each known Type is tried in turn. A branch that lacks its required setting falls through
        /// to the final return null, as does an unknown Type.
        /// </summary>
        public ActionResult Execute(PackageContext context, CacheBehavior behavior)
        {
            try
            {
                var settings = Settings;

                if (String.Equals(data.Type, "packageset", StringComparison.OrdinalIgnoreCase) || String.Equals(data.Type, "rebootpackageset", StringComparison.OrdinalIgnoreCase) || String.Equals(data.Type, "configurationmoment", StringComparison.OrdinalIgnoreCase))
                {
                    // "packageset" maps to Startup, "rebootpackageset" to Reboot, and
                    // "configurationmoment" to ConfigurationMoment.
                    var packageSetActionType = String.Equals(data.Type, "packageset", StringComparison.OrdinalIgnoreCase) ? ActionSetType.Startup : String.Equals(data.Type, "rebootpackageset", StringComparison.OrdinalIgnoreCase) ? ActionSetType.Reboot : ActionSetType.ConfigurationMoment;
                    // The "session" setting must parse as a Guid; it selects a Package, whose
                    // snapshot is chosen by the context's entitlement stage.
                    if (settings.TryGetValue("session", out var sValue) && Guid.TryParse(sValue.ToString(), out var sessionId))
                    {
                        var snapshot = Entities.Get<Package>(sessionId, behavior, CacheAccess.Read)?.Snapshots.Select(context.EntitlementStage, behavior, CacheAccess.Read);
                        if (snapshot == null)
                            return null;

                        // The flag is optional; a missing or null "flag" passes null to the
                        // snapshot.
                        var flagName = settings.TryGetValue("flag", out var fValue) && fValue != null ? fValue.ToString() : null;
                        return snapshot.Execute(context, packageSetActionType, flagName, behavior);
                    }
                } 
                else if (String.Equals(data.Type, "modifygroup", StringComparison.OrdinalIgnoreCase))
                {
                    // The group is resolved with the elevated environment, using the "group"
                    // setting as a string key.
                    if (settings.TryGetValue("group", out var guidValue))
                    {
                        // lookup group
                        var group = context.Environment.Zone.Groups.Get(context.Environment.Elevated, guidValue.ToString(), CacheBehavior.Valid, CacheAccess.Read);

                        if (group == null)
                            throw new RestBadRequestException($"Modify Group action cannot be executed, Group not found or user does not have permission to view the group.");

                        // A missing "add" setting means add. Otherwise it is converted to bool, so
                        // "add": false removes the current user.
                        if (!settings.TryGetValue("add", out var valueAdd) || Convert.ToBoolean(valueAdd))
                            group.AddMember(context.Environment.User);
                        else
                            group.RemoveMember(context.Environment.User);

                        // Under an elevated scope, the current session is reloaded read-write, its
                        // memberships refreshed and committed so they reflect the change above;
                        // the branch then returns null.
                        using (new EnvironmentScope(context.Environment.Elevated))
                        {
                            var session = Find<Zone>().Sessions.Get(context.Environment.Session.ID, CacheBehavior.Valid, CacheAccess.ReadWrite);
                            session.RefreshMemberships();
                            session.Commit();
                        }
                    }
                }
                else if (String.Equals(data.Type, "sideload", StringComparison.OrdinalIgnoreCase))
                {
                    // Requires "path", which is expanded through the context's variables into the
                    // URI. "type" defaults to 0.
                    if (settings.TryGetValue("path", out var sValue))
                    {
                        // Display and CloseAfter are read from "openInNew" and "callbackUrl" only
                        // when type is 99. For example, type 99 with openInNew 1 gives Display 1;
                        // any other type gives 0 for both.
                        var side = settings.TryGetValue("type", out var sideType) ? Convert.ToInt32(sideType) : 0;
                        return new ActionResult
                        {
                            Action = data.Type.ToLower(),
                            URI = context.Variables.Parse(context.Environment, sValue.ToString(), true), // parse environment variables here, just in case
                            Display = side == 99 && settings.TryGetValue("openInNew", out var open) ? Convert.ToInt32(open) : 0,
                            CloseAfter = side == 99 && settings.TryGetValue("callbackUrl", out var close) ? Convert.ToInt32(close) : 0
                        };
                    }
                }
                else if (String.Equals(data.Type, "rdp", StringComparison.OrdinalIgnoreCase))
                {
                    // The "server" attribute must link to something with a LinkID, or the result
                    // is null. The URI points at /client/rdp/{LinkID}.rdp, with the escaped
                    // "server" setting or "0" as the query value.
                    var credType = Attributes.Get("credential", behavior, CacheAccess.Read);
                    var serverName = settings.TryGetValue("server", out var serverValue) && serverValue != null ? serverValue.ToString() : null;
                    var server = Attributes.Get("server", behavior, CacheAccess.Read);
                    if ((server?.LinkID) == null)
                        return null;
                    var action = new ActionResult
                    {
                        Display = 1,
                        Action = data.Type.ToLower()
                    };
                    action.URI = $"/client/rdp/{(server.LinkID).ToString()}.rdp?server={(!string.IsNullOrWhiteSpace(serverName) ? Uri.EscapeDataString(serverName) : "0")}";
                    // Appends the environment's content token when one exists.
                    if (context.Environment.ContentToken != null)
                        action.URI += $"&_lToken={context.Environment.ContentToken}";
                    // Template credentials are resolved through the workspace credentials for this
                    // environment. Any other linked credential is cast with "as" to
                    // CredentialStatic, so a non-static type passes null.
                    if ((credType) != null && credType.Link is Credential c)
                    {
                        if (c.Type == CredentialType.Template)
                        {
                            var cred = context.Environment.Workspace.Credentials.Get(context.Environment, c.ID, behavior, CacheAccess.Read);
                            action.Credential = new ActionCredential(context.Environment, cred);
                        }
                        else
                            action.Credential = new ActionCredential(context.Environment, c as CredentialStatic);
                    }
                    return action;
                }
                else if (String.Equals(data.Type, "nutanix", StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike "rdp", no server attribute is required; the URI is built from the
                    // action ID with an .ica extension.
                    var credType = Attributes.Get("credential", behavior, CacheAccess.Read);

                    var action = new ActionResult
                    {
                        Display = 1,
                        Action = data.Type.ToLower(),
                        URI = $"/client/nutanix/{data.ID}.ica?"
                    };
                    if (context.Environment.ContentToken != null)
                        action.URI += $"&_lToken={context.Environment.ContentToken}";
                    if ((credType) != null && credType.Link is Credential c)
                    {
                        if (c.Type == CredentialType.Template)
                        {
                            var cred = context.Environment.Workspace.Credentials.Get(context.Environment, c.ID, behavior, CacheAccess.Read);
                            action.Credential = new ActionCredential(context.Environment, cred);
                        }
                        else
                            action.Credential = new ActionCredential(context.Environment, c as CredentialStatic);
                    }
                    return action;
                }
            }
            catch (GaldezoVariableCredentialNotConfiguredException exCredential)
            {
                return new ActionResult
                {
                    Credential = new ActionCredential(context.Environment, exCredential.Credential)
                };
            }
            catch
            {
                if (this.IgnoreErrors)
                    return null;
                else
                    throw;
            }

            return null;
        }

        /// <summary>
        /// An opt-in JSON mapping of the settings dictionary for ToContent. Port defaults to the
        /// standard RDP port 3389, and Resources defaults to an empty set so Contains checks work
        /// when "resources" is absent.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        private class ActionContentRDP
        {
            [JsonProperty(Name = "server")]    public string Server { get; set; }
            [JsonProperty(Name = "fullscreen")] public bool FullScreen { get; set; }
            [JsonProperty(Name = "multimon")]  public bool MultiMonitor { get; set; }
            [JsonProperty(Name = "remoteapp")] public string RemoteApp { get; set; }
            [JsonProperty(Name = "rdgateway")] public string RDGateway { get; set; }
            [JsonProperty(Name = "port")]
            public int Port { get; set; } = 3389;
            [JsonProperty(Name = "resources")]
            public HashSet<string> Resources { get; set; } = new HashSet<string>();

        }
    }
}
