/*
 * Script value whose Match tests an environment context: either an existing one, or one built from
 * a zone, user, device and addresses passed to a REST action.
 */
using System.Net;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class EnvironmentContextScriptValue : ScriptValue<EnvironmentContext>
    {

        #region Methods
        public override bool Match(EnvironmentContext data)
        {
            var token = data as EnvironmentContextToken;
            // A token supplies its own entry; any other context is converted by Database.Model.
            return base.Match(token != null ? token.ToEntry() : Database.Model.ToEntry(data));
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public bool Match(Zone zone, User user = null, Device device = null, string source = null, string forwarded = null, RestFilterFlags flags= RestFilterFlags.Default)
        {
            // With no source address, the device's network IP is used if there is one.
            // IPAddress.Parse throws FormatException on a string it cannot parse.
            var token = EnvironmentContextToken.Create(zone, user, device, source != null ? IPAddress.Parse(source) : device?.Network?.IP , forwarded != null ? IPAddress.Parse(forwarded) : null);
            return base.Match(token.ToEntry(), flags);
        }

        #endregion

        #region Constructors

        /// <inheritdoc />
        public EnvironmentContextScriptValue()
        {
        }

        /// <inheritdoc />
        public EnvironmentContextScriptValue(string value) : base(value)
        {
        }

        #endregion
    }
}
