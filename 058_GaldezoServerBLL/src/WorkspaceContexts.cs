/*
 * Presents a workspace's contexts as a read-only entity collection scoped to the caller's
 * environment. Get and List build WorkspaceContext wrappers only when the caller's environment
 * belongs to this workspace, and they mark the primary context by comparing references. Copy and
 * Download are always refused, and every other action goes through the base check with
 * parent-based authorization. GetEnvironment is a REST function that builds a dictionary snapshot
 * of the caller's device, session, user, variables, contexts, group memberships and HTTP headers.
 * It does all of this inside an elevated environment scope.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    public class WorkspaceContexts : EntityCollection<Guid, WorkspaceContext>
    {
        /// <summary>
        /// The owning workspace, set once by the constructor. Its ID gates Get and List, and it is
        /// returned as Parent, which parent-based authorization relies on.
        /// </summary>
        private readonly Workspace _Workspace;
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        public override IEntity Parent => _Workspace;

        internal WorkspaceContexts(Workspace c)
        {
            _Workspace = c;
        }

        /// <summary>
        /// Copy and Download are denied for every caller before the base check runs, so contexts
        /// can never be copied or downloaded through this collection.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (action == "Copy" || action == "Download")
                return false;

            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Returns null when the caller has no workspace or a different one, because the
        /// null-conditional comparison yields null and fails the != true test. Otherwise it scans
        /// the caller's contexts linearly and returns the first one with a matching ID. Primary is
        /// a reference comparison, so only the exact PrimaryContext instance counts.
        /// </summary>
        public override WorkspaceContext Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            if (context.Workspace?.ID.Equals(_Workspace.ID) != true)
                return null;

            foreach (Context item in context.Contexts)
                if (item.ID.Equals(id))
                    return new WorkspaceContext(_Workspace, item, (object)item == (object)context.PrimaryContext);

            return null;
        }

        public override IEnumerable<WorkspaceContext>
        List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // This is an iterator, so the workspace check runs on first enumeration, not at the
            // call. If the workspace does not match, the sequence is empty.
            if (context.Workspace?.ID.Equals(_Workspace.ID) == true)
                foreach (Context item in context.Contexts)
                    yield return new WorkspaceContext(_Workspace, item, (object)item == (object)context.PrimaryContext);
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public Dictionary<string, object> GetEnvironment(RestRequestContext request)
        {
            // The session must be an EnvironmentContext. Otherwise context is null and the first
            // dereference below throws.
            EnvironmentContext context = request.Session as EnvironmentContext;

            // The elevated scope covers the whole snapshot and is disposed when the method
            // returns, including on the early return of the result.
            using (new EnvironmentScope(context.Elevated))
            {
                // Device and session fields are null when there is no device or local session, and
                // agent_active reports that case. The empty lists are filled by the loops below.
                // User fields are read without a null check, so a user must be present.
                Dictionary<string, object> result = new Dictionary<string, object>
                {
                    ["agent_active"] = context.Device != null,
                    ["agent_version"] = context.Device?.Agent.Version,
                    ["contexts"] = new List<object>(),
                    ["envvar"] = new List<object>(),
                    ["fqdn"] = context.Device?.Network.FQDN,
                    ["groupmemberships"] = new List<object>(),
                    ["group_memberships"] = new List<object>(),
                    ["hostname"] = context.Device?.Name,
                    ["http_headers"] = new List<object>(),
                    ["host_id"] = context.Device?.Platform.ID,
                    ["host_os_architecture"] = context.Device?.Platform.Architecture,
                    ["host_os_type"] = context.Device?.Platform.Type,
                    ["host_os_version"] = context.Device?.Platform.Version,
                    ["host_platform_language"] = context.Device?.Platform.Language,
                    ["session_id"] = context.LocalSession?.ID,
                    ["session_username"] = context.LocalSession?.UserName,
                    ["user_language"] = context.LocalSession?.Language,
                    ["user_network"] = new Dictionary<string, object>
                    {
                        ["private"] = context.Device?.Network.IP?.ToString(),
                        ["source"] = context.Request.Forwarded?.ToString(),
                        ["original"] = context.Request.Source?.ToString(),
                        ["public"] = context.LocalSession?.IP?.ToString()

                    },
                    ["device_manufacturer"] = context.Device?.Hardware.Manufacturer,
                    ["device_model"] = context.Device?.Hardware.Model,
                    ["user_city"] = context.User.City,
                    ["user_company"] = context.User.Company,
                    ["user_country"] = context.User.Country,
                    ["user_department"] = context.User.Department,
                    ["user_description"] = context.User.Description,
                    ["user_displayname"] = context.User.DisplayName,
                    ["user_fax"] = context.User.Fax,
                    ["user_jobtitle"] = context.User.JobTitle,
                    ["user_mail"] = context.User.Mail,
                    ["user_memberof"] = new List<object>(),
                    ["user_mobile"] = context.User.Mobile,
                    ["user_name"] = context.User.Name,
                    ["user_postalcode"] = context.User.PostalCode,
                    ["user_street"] = context.User.Street,
                    ["user_telephone"] = context.User.Telephone

                };
                // Sensitive variables are never evaluated and show a fixed mask instead. Any
                // exception from GetValue leaves that variable's value as null rather than failing
                // the whole request.
                foreach (Variable variable in context.VariableSet)
                {
                    string str;

                    try
                    {
                        str = variable.Sensitive ? "*****" : variable.GetValue(context);
                    }
                    catch
                    {
                        str = null;
                    }

                    (result["envvar"] as List<object>).Add(new Dictionary<string, object>
                    {
                        ["id"] = variable.ID,
                        ["value"] = str

                    });
                }
                // Every context is listed with its priority, and its primary flag uses the same
                // reference test as Get.
                foreach (Context item in context.Contexts)
                {
                    (result["contexts"] as List<object>).Add(new Dictionary<string, object>
                    {
                        ["name"] = item.Name,
                        ["priority"] = item.Priority,
                        ["primary"] = (object)item == (object)context.PrimaryContext


                    });
                }
                foreach (Group group in context.User.MemberOf)
                {
                    (result["user_memberof"] as List<object>).Add(new Dictionary<string, object>
                    {
                        ["displayname"] = group.DisplayName,
                        ["name"] = group.Name,
                        ["id"] = group.ID,
                        ["group_type"] = group.Type

                    });
                }
                // Device data is added only when a device exists and the session is an
                // EnvironmentContextToken. A plain EnvironmentContext leaves both membership lists
                // empty.
                if (context.Device != null)
                {
                    if (context is EnvironmentContextToken token)
                    {
                        // A second elevated scope, taken from a device context made from the
                        // token, covers the reads of device settings and memberships.
                        using (new EnvironmentScope(token.CreateDeviceContext().Elevated))
                        {
                            // BinaryUris is used only when its value is an AgentContentServer
                            // array. A missing setting or a value of another type adds nothing.
                            // Each server goes into "group_memberships" with its uri, priority and
                            // auth rendered as a string.
                            if (context.Device.Settings.Get("BinaryUris")?.Value is AgentContentServer[] servers)
                            {
                                foreach (AgentContentServer server in servers)
                                {
                                    (result["group_memberships"] as List<object>).Add(new Dictionary<string, object>
                                    {
                                        ["group"] = server.uri,
                                        ["priority"] = server.priority,
                                        ["group_memberships"] = server.auth.ToString()


                                    });
                                }
                            }
                            // Device collection memberships go into the separate
                            // "groupmemberships" key, without the underscore, with only name and
                            // id.
                            foreach (DeviceCollection collection in context.Device.Memberships.List())
                            {
                                (result["groupmemberships"] as List<object>).Add(new Dictionary<string, object>
                                {
                                    ["name"] = collection.Name,
                                    ["id"] = collection.ID


                                });
                            }
                        }
                    }
                }

                // Request headers are copied in enumeration order. Repeated header names stay as
                // separate entries.
                foreach (EnvironmentRequestHeader header in context.Request.Headers)
                {
                    (result["http_headers"] as List<object>).Add(new Dictionary<string, object>
                    {
                        ["name"] = header.Name,
                        ["value"] = header.Value


                    });
                }

                return result;
            }
        }

    }
}
