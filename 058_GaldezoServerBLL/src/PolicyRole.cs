/*
 * Implements a role policy whose privileges are stored as JSON. The Privileges getter parses that
 * JSON from data.Filter, and the setter serializes the list into Script. Generate turns the same
 * JSON into a filter expression. It looks up each privilege id in Policies.Privileges, groups the
 * rules' Access conditions by rule Type, and joins one clause per type with " && ".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Policy object that defines a role.
    /// </summary>
    public class PolicyRole : Policy
    {
        /// <summary>
        /// Gets or sets the privileges in the role.
        /// </summary>
        [RestProperty(Nullable = false, Required = true)]
        public List<string> Privileges
        {
            get
            {
                try
                {
                    // The list is parsed from data.Filter, not from Script, so what a caller reads
                    // back depends on what the stored filter holds.
                    return Json.JsonSerializer.FromString<RoleData>(data.Filter, System.Contract).privileges;
                }
                catch
                {
                    // Any exception yields an empty list. This includes the one raised when the
                    // parser returns null and .privileges is then read.
                    return new List<string>();
                }
            }
            set { Script = Json.JsonSerializer.ToString(new RoleData() { privileges = value }, System.Contract); }
        }
        /// <summary>
        /// Construct the role policy.
        /// </summary>
        public PolicyRole() : base(new DAL.Policy() { Builtin = false, Type = (byte)PolicyType.Role }) { }
        /// <summary>
        /// Construct the role policy with data.
        /// </summary>
        /// <param name="data">The data to populate the policy with.</param>
        public PolicyRole(DAL.Policy data): base(data) { }

        protected override string Generate(string input)
        {
            var data = Json.JsonSerializer.FromString<RoleData>(input, System.Contract);
            // A null parse result or a null privileges list is treated as no privileges.
            var privilegeIds = data?.privileges ?? new List<string>();
            var policyRules = Policies.Privileges;
            var groupingByService = new Dictionary<string, StringBuilder>(16);

            // Privilege ids that have no entry in Policies.Privileges are skipped without error.
            foreach (var privilege in privilegeIds)
                if (policyRules.TryGetValue(privilege, out var rules))
                    foreach (var rule in rules)
                    {
                        // A group is created for every rule type, even when its Access is blank,
                        // so that type still appears in the filter as a bare Result check.
                        if (!groupingByService.TryGetValue(rule.Type, out var constraints))
                            groupingByService[rule.Type] = constraints = new StringBuilder(32);

                        if (!string.IsNullOrWhiteSpace(rule.Access))
                        {
                            // The conditions within one type are ORed, so accesses "x" then "y"
                            // build "(x) || (y)".
                            if (constraints.Length > 0)
                                constraints.Append(" || ");

                            constraints.Append('(');
                            constraints.Append(rule.Access);
                            constraints.Append(')');
                        }
                    }

            // The capacity is only a size estimate of 32 characters per type.
            var filter = new StringBuilder(groupingByService.Count * 32);

            foreach (var record in groupingByService)
            {
                if (filter.Length > 0)
                    filter.Append(" && ");

                filter.Append("( Result[\"");
                filter.Append(record.Key);
                filter.Append("\"]");

                if (record.Value.Length > 0)
                {
                    filter.Append(" && ");
                    filter.Append(record.Value.ToString());
                    filter.Append(')');
                }

                filter.Append(')');
            }

            // When no known privilege contributes a rule, the filter is the literal "false".
            return filter.Length == 0 ? "false" : filter.ToString();
        }

        /// <summary>
        /// Private data associated with a role.
        /// </summary>
        [Json.JsonObject(MemberSerialization = Json.MemberSerialization.OptIn)]
        private class RoleData
        {
            /// <summary>
            /// Gets or sets the privileges in the role.
            /// </summary>
            [Json.JsonProperty]
            public List<string> privileges;
        }
    }
}
