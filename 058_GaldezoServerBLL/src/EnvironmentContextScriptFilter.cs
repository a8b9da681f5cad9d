/*
 * Turns script filter entries for environment contexts into database condition strings, and tests
 * environment contexts against the finished filter. The BuildCondition override branches on the
 * lowercased filter Type. Most branches hand a table alias ("req", "env" or "rpp"), a column, the
 * operator and a single-quoted, escaped value to the base BuildCondition overload. Branches for
 * arrays, headers, restore profiles, protocol details and subnets build SQL fragments themselves,
 * sometimes from extra values in the filter's Settings. Both Match methods build an entry from
 * their input and pass it to the base Match.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Galdezo.Server.BLL {
    /// <summary>
    /// Defines a script based filter for environment context objects.
    /// </summary>
    [RestResource()]
    public class EnvironmentContextScriptFilter : ScriptFilter<EnvironmentContext> {

        #region Constructors
        public EnvironmentContextScriptFilter() {
        }

        /// <summary>
        /// Hands the filter text unchanged to the base ScriptFilter constructor.
        /// </summary>
        public EnvironmentContextScriptFilter(string filter) : base(filter) {
        }

        /// <summary>
        /// Hands the filter collection unchanged to the base ScriptFilter constructor.
        /// </summary>
        public EnvironmentContextScriptFilter(ScriptFilters filters) : base(filters) {
        }
        #endregion

        #region Helper
        /// <summary>
        /// Builds "(&lt;resolved property&gt; &gt;= '&lt;escaped range&gt;')" and passes it with
        /// the operator and "*" to the base BuildCondition. The whole range string is compared as
        /// one literal, so "1.2-1.5" becomes "(&lt;Version column&gt; &gt;= '1.2-1.5')". The
        /// operator is applied only by the base call and is not placed inside this expression.
        /// </summary>
        protected string BuildCompareVersionRange(string property, ScriptFilterOperator @operator, string range) {
            StringBuilder query = new StringBuilder(64);
            query.Append("(");
            query.Append(GetProperty(property, false));
            query.Append(">=");
            query.Append('\'');
            query.Append(RestEntryFilter.EscapeString(range));
            query.Append('\'');
            query.Append(")");

            return this.BuildCondition(query.ToString(), @operator, "*");
        }

        /// <summary>
        /// Builds a database condition string for the given filter.
        /// </summary>
        /// <param name="filter"> Filter data. </param>
        /// <returns> Condition string. </returns>
        protected override string BuildCondition(ScriptFilterFilter filter) {
            // Lowercasing makes the type match case-insensitive, so "Client-OS" and "CLIENT-OS"
            // both take the client-os branch. A null Type throws NullReferenceException here,
            // before any branch runs.
            string type = filter.Type.ToLower();
            // Only the protocolspecific, restoreprofile, restoreprofileproperty and subnetcheck
            // branches read these settings.
            var settings = filter.Settings;

            // Accepts only Contains and NotContains, and any other operator throws
            // ArgumentException. The condition is true when any element of the
            // req."TLSALPNCertificates" array equals the escaped value. NotContains prefixes the
            // condition with "NOT (".
            if (type == "alpncert") // ALPN/TLS certificate type
            {
                StringBuilder query = new StringBuilder();
                if (filter.Operator == ScriptFilterOperator.NotContains) {
                    query.Append("NOT (");
                } else if (filter.Operator != ScriptFilterOperator.Contains) {
                    throw new ArgumentException(string.Format("{0} is not valid for property of type {1}", filter.Operator, "ALPN/TLS Certificate"));
                }
                query.Append('\'');
                query.Append(RestEntryFilter.EscapeString(filter.Value));
                query.Append("\' = ANY(req.\"TLSALPNCertificates\")");

                return query.ToString();
            } else if (type == "client-environment") {
                // Each client-* branch compares one req column with the filter value after
                // RestEntryFilter.EscapeString and single quotes. The final flag is passed to the
                // base overload exactly as written in each branch.
                return this.BuildCondition("req", "Environment", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-hostname") {
                return this.BuildCondition("req", "Hostname", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-label") {
                return this.BuildCondition("req", "Label", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-os") {
                return this.BuildCondition("req", "OS", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-user") {
                return this.BuildCondition("req", "UserName", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-uuid") {
                return this.BuildCondition("req", "GlobalUserID", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-version") {
                return this.BuildCondition("req", "Version", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-cert") {
                return this.BuildCondition("req", "ClientCertificate", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-domain") {
                return this.BuildCondition("req", "Domain", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-protocol") {
                return this.BuildCondition("req", "Protocol", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-language") {
                return this.BuildCondition("req", "Language", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-timezone") {
                return this.BuildCondition("req", "TimeZone", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-platform") {
                return this.BuildCondition("req", "Platform", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-locale") {
                return this.BuildCondition("req", "Locale", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "client-ip") {
                // Passes no column and an empty value, so filter.Value does not affect the
                // condition built for this type.
                return this.BuildCondition("req", null, filter.Operator, string.Empty, false);
            } else if (type == "client-dip") {
                return this.BuildCondition("req", "DeviceIP", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", false);
            } else if (type == "header") {
                StringBuilder query = new StringBuilder();
                if (filter.Operator == ScriptFilterOperator.NotContains) {
                    query.Append("NOT (");
                } else if (filter.Operator != ScriptFilterOperator.Contains) {
                    throw new ArgumentException(string.Format("{0} is not valid for property of type {1}", filter.Operator, "HTTP Header"));
                }
                query.Append("EXISTS (SELECT 1 FROM UNNEST(headers) h WHERE ");
                query.Append("h.\"Name\" = \'");
                query.Append(RestEntryFilter.EscapeString(filter.Value));
                query.Append("\')");

                return query.ToString();
            } else if (type == "header-key") {
                StringBuilder query = new StringBuilder();
                if (filter.Operator == ScriptFilterOperator.NotContains) {
                    query.Append("NOT (");
                } else if (filter.Operator != ScriptFilterOperator.Contains) {
                    throw new ArgumentException(string.Format("{0} is not valid for property of type {1}", filter.Operator, "HTTP Header (Name)"));
                }
                query.Append("EXISTS (SELECT 1 FROM UNNEST(headers) h WHERE ");
                query.Append("h.\"Name\" = \'");
                query.Append(RestEntryFilter.EscapeString(filter.Value));
                query.Append("\')");

                return query.ToString();
            } else if (type == "header-value") {
                // Compares header values through the base overload, using "headers" as the column
                // of req.
                return this.BuildCondition("req", "headers", filter.Operator, "\'" + RestEntryFilter.EscapeString(filter.Value) + "\'", true);
            } else if (type == "protocol") {
                return this.BuildCondition("req", "Protocol", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "deviceversion") {
                // Builds two alternatives joined by OR. Because SQL binds AND tighter than OR, the
                // group reads (Device not empty AND Device compared with the value) OR (Device
                // empty AND the Device column under the "Version" alias compared with the value).
                // The outer parentheses keep the OR from mixing with conditions around it.
                StringBuilder query = new StringBuilder();
                query.Append("(");
                query.Append(this.BuildCondition("req", "Device", ScriptFilterOperator.NotEqual, string.Empty, false));
                query.Append(" AND ");
                query.Append(this.BuildCondition("req", "Device", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", false));
                query.Append(" OR ");
                query.Append(this.BuildCondition("req", "Device", ScriptFilterOperator.Equal, string.Empty, false));
                query.Append(" AND ");
                query.Append(this.BuildCondition("Version", "Device", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", false));
                query.Append(")");

                return query.ToString();
            } else if (type == "net") {
                return this.BuildCondition("req", "Network", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", false);
            } else if (type == "protocolarch") {
                return this.BuildCondition("req", "AgentProtocolArch", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", false);
            } else if (type == "protocolspecific") {
                object value = string.Empty;
                string version;
                string arch;

                if (settings.TryGetValue("Version", out value) && value is string) {
                    version = value as string;
                } else {
                    version = "0.0.0.0";
                }

                if (settings.TryGetValue("Arch", out value)) {
                    arch = value as string;
                } else {
                    arch = null;
                }

                StringBuilder query = new StringBuilder();
                // Counts the conditions already appended. The post-increment means the first
                // condition sees 0 and gets no " AND ", while later ones do. With Version "2.1",
                // Arch "x64" and an empty value, the result is "(<version = '2.1'> AND <arch =
                // 'x64'>)". With nothing set, it is "()".
                int checks = 0;

                query.Append("(");

                if (!version.Equals("0.0.0.0")) {
                    if (checks++ > 0) {
                        query.Append(" AND ");
                    }

                    query.Append(this.BuildCondition("req", "AgentProtocolVersion", ScriptFilterOperator.Equal, "'" + RestEntryFilter.EscapeString(version) + "'", false));
                }

                if (arch != null) {
                    if (checks++ > 0) {
                        query.Append(" AND ");
                    }

                    query.Append(this.BuildCondition("req", "AgentProtocolArch", ScriptFilterOperator.Equal, "'" + RestEntryFilter.EscapeString(arch) + "'", false));
                }

                // The filter value adds a third condition only when it is non-empty.
                if (!string.IsNullOrEmpty(filter.Value)) {
                    if (checks++ > 0) {
                        query.Append(" AND ");
                    }

                    // A value containing a hyphen is treated as a range. "1.0-2.0" goes through
                    // BuildCompareVersionRange, while "1.0" is compared directly with req.Version
                    // using the filter's operator.
                    if (filter.Value.Contains('-')) {
                        query.Append(this.BuildCompareVersionRange("Version", filter.Operator, filter.Value));
                    } else {
                        query.Append(this.BuildCondition("req", "Version", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", false));
                    }
                }

                query.Append(")");

                return query.ToString();
            } else if (type == "azuresubscription") {
                return this.BuildCondition("req", "AzureSubscriptionId", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", false);
            } else if (type == "agentsubscription") {
                return this.BuildCondition("req", "LowLightAgentID", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "agentname") {
                return this.BuildCondition("req", "AgentName", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", true);
            } else if (type == "restoreprofile") {
                // Requires a string RestoreProfileZoneName setting and the Equal operator, and
                // throws ArgumentException otherwise. The lowercased zone name is matched against
                // LOWER(AD_ZoneName) of the rows from resolve_env_rest_props(env, req, 2), so the
                // zone comparison ignores case.
                object value = string.Empty;
                string restoreProfileZoneName;

                if (settings.TryGetValue("RestoreProfileZoneName", out value) && value is string) {
                    restoreProfileZoneName = value as string;
                } else {
                    throw new ArgumentException(Strings.MissingRestoreProfileZoneName);
                }

                if (filter.Operator != ScriptFilterOperator.Equal) {
                    throw new ArgumentException(Strings.UnsupportedRestoreProfileZoneOperator);
                }

                StringBuilder query = new StringBuilder();

                query.Append("\'");
                query.Append(RestEntryFilter.EscapeString(restoreProfileZoneName.ToLower()));
                query.Append("\' IN (SELECT LOWER(replp->>'AD_ZoneName') FROM resolve_env_rest_props(env, req, 2) replp WHERE ");
                // A value of "true" in any case picks the TRUE=ANY test on Repairer, and any other
                // value picks FALSE=ALL. A null filter value throws NullReferenceException here.
                query.Append(filter.Value.Equals("true", StringComparison.OrdinalIgnoreCase) ? "TRUE=ANY(replp->>\'Repairer\')" : "FALSE=ALL(replp->>\'Repairer\')");

                return query.ToString();
            } else if (type == "restoreprofileproperty") {
                object value = string.Empty;
                // Requires the RestoreProfileZoneName setting as a string, the same way the
                // restoreprofile branch does, but this branch accepts any operator.
                string restoreProfileZoneName;

                if (settings.TryGetValue("RestoreProfileZoneName", out value) && value is string) {
                    restoreProfileZoneName = value as string;
                } else {
                    throw new ArgumentException(Strings.MissingRestoreProfileZoneName);
                }

                StringBuilder query = new StringBuilder();

                string propertyValue = filter.Value;
                // Removes one pair of surrounding single quotes, because quotes are added again
                // after escaping. For example, "'abc'" becomes abc and then 'abc' in the
                // condition.
                if (propertyValue != null && propertyValue.StartsWith("'") && propertyValue.EndsWith("'")) {
                    propertyValue = propertyValue.Substring(1, propertyValue.Length - 2);
                }

                query.Append("\'");
                query.Append(RestEntryFilter.EscapeString(restoreProfileZoneName.ToLower()));
                query.Append("\' IN (SELECT LOWER(rpp->>'AD_ZoneName') FROM resolve_env_rest_props(env, req, 2) rpp WHERE ");
                // Compares the Property column of each resolved rpp row with the value, inside the
                // zone-name subquery.
                query.Append(this.BuildCondition("rpp", "Property", filter.Operator, "'" + RestEntryFilter.EscapeString(propertyValue) + "'", true));
                query.Append(")");

                return query.ToString();
            } else if (type == "env-name") {
                // Reads the environment's Name from the env alias rather than from the request.
                return this.BuildCondition("env", "Name", filter.Operator, "'" + RestEntryFilter.EscapeString(filter.Value) + "'", false);
            } else if (type == "subnetcheck") {
                object value = string.Empty;
                string subnetZoneName;
                string subnetNames;

                // SubnetZoneName and SubnetNames must be strings, and SubnetSources must be a
                // List<object>. If any is missing or has the wrong type, ArgumentException is
                // thrown before any SQL is built.
                if (settings.TryGetValue("SubnetZoneName", out value) && value is string) {
                    subnetZoneName = value as string;
                } else {
                    throw new ArgumentException(Strings.MissingSubnetZoneName);
                }

                if (settings.TryGetValue("SubnetNames", out value) && value is string) {
                    subnetNames = value as string;
                } else {
                    throw new ArgumentException(Strings.MissingSubnetZoneName);
                }

                List<object> subnetSources;
                if (settings.TryGetValue("SubnetSources", out value) && value is List<object>) {
                    subnetSources = value as List<object>;
                } else {
                    throw new ArgumentException(Strings.MissingSubnetHosts);
                }

                // Entries that are not strings are skipped. The set drops duplicates, so each
                // source label adds at most one check.
                HashSet<string> subnets = new HashSet<string>();
                foreach (object subnetSource in subnetSources) {
                    if (subnetSource is string subnetSourceString) {
                        subnets.Add(subnetSourceString);
                    }
                }

                // A value of "not" in any case negates the whole group of checks. Any other value,
                // including null, leaves the group as it is.
                var negate = filter.Value != null && filter.Value.Equals("not", StringComparison.OrdinalIgnoreCase);

                StringBuilder query = new StringBuilder();

                // Each recognised label adds one BuildSubnetCheck. The first one opens "(" and
                // later ones are joined with " OR ". Labels must match exactly, including case.
                // The output order follows this code, not the list, so ["Client IP", "Real IP"]
                // gives "(<client-rip check> OR <client-dip check>)".
                if (subnets.Contains("Real IP")) {
                    if (query.Length > 0) {
                        query.Append(" OR ");
                    } else {
                        query.Append("(");
                    }

                    query.Append(BuildSubnetCheck("client-rip", subnetZoneName, subnetNames));
                }

                if (subnets.Contains("Forwarded IP"))
                {
                    if (query.Length > 0)
                    {
                        query.Append(" OR ");
                    }
                    else
                    {
                        query.Append("(");
                    }

                    query.Append(BuildSubnetCheck("client-fip", subnetZoneName, subnetNames));
                }

                if (subnets.Contains("Client IP")) {
                    if (query.Length > 0) {
                        query.Append(" OR ");
                    } else {
                        query.Append("(");
                    }

                    query.Append(BuildSubnetCheck("client-dip", subnetZoneName, subnetNames));
                }

                if (subnets.Contains("Header X-Forwarded-For")) {
                    if (query.Length > 0) {
                        query.Append(" OR ");
                    } else {
                        query.Append("(");
                    }

                    query.Append(BuildSubnetCheck("header-value[X-Forwarded-For]", subnetZoneName, subnetNames));
                }

                // The builder has content only if at least one label was recognised. It is closed
                // here and then optionally wrapped in NOT, which gives "NOT ((...))" for "not".
                if (query.Length > 0) {
                    query.Append(")");

                    if (negate) {
                        return $"NOT ({query.ToString()})";
                    } else {
                        return query.ToString();
                    }
                }

                // When no source label is recognised, the result is the literal FALSE even if the
                // value is "not", so the filter never matches.
                return "FALSE";
            }

            // Any type not handled above is rejected rather than ignored.
            throw new ArgumentException(Strings.UnsupportedScriptFilterPropertyType);
        }
        #endregion

        #region Matching
        /// <summary>
        /// Tests if the given environment context satisfies the filter.
        /// </summary>
        /// <param name="data"> Environment context. </param>
        /// <returns> TRUE if the environment context satisfies the filter. </returns>
        public override bool Match(EnvironmentContext data) {
            // A token builds its own entry. For any other context, or when the token's ToEntry
            // returns null, Database.Model.ToEntry builds the entry instead. Matching always uses
            // RestFilterFlags.Default here.
            return base.Match((data as EnvironmentContextToken)?.ToEntry() ?? Database.Model.ToEntry(data), RestFilterFlags.Default);
        }
        #endregion

        #region Matching
        /// <summary>
        /// Tests if the given values satisfy the filter.
        /// </summary>
        /// <param name="zone"> Zone. </param>
        /// <param name="user"> User. </param>
        /// <param name="device"> Device. </param>
        /// <param name="source"> IP address. </param>
        /// <param name="forwarded"> Forwarded IP address. </param>
        /// <returns> TRUE if the request satisfies the filter. </returns>
        [RestOperation(Type = RestOperationKind.Function)]
        public bool Match(Zone zone, User user = null, Device device = null, string source = null, string forwarded = null, RestFilterFlags flags = RestFilterFlags.Default) {
            // An explicit source address takes priority over the device's network IP. Without one,
            // the address comes from device.Network.IP, or is null when the device or its Network
            // is null. IPAddress.Parse throws FormatException on a malformed string.
            IPAddress address = (source == null) ? device?.Network?.IP : IPAddress.Parse(source);
            // The forwarded address is parsed only when one is given. The token is created with
            // the last three arguments set to null, and the caller's flags are passed through to
            // the base Match.
            EnvironmentContextToken token = EnvironmentContextToken.Create(zone, user, device, address, (forwarded == null) ? null : IPAddress.Parse(forwarded), null, null, null);
            return base.Match(token.ToEntry(), flags);
        }
        #endregion
    }
}
