/*
 * Plain data object describing an agent: an ID, a name, a version and an access token, each with a
 * public getter and setter, plus a parameterless constructor so it can be filled property by
 * property. AccessToken here is a string, not the AccessToken class, and nothing in this type
 * checks or parses any value; a new instance holds Guid.Empty and nulls.
 */
namespace Galdezo.Agent.Rpc
{
    using System;

    public class AgentInformation
    {
        private global::System.Guid ID_backing;
        private global::System.String Name_backing;
        private global::System.String Version_backing;
        private global::System.String AccessToken_backing;
        public global::System.Guid ID
        {
            get
            {
                return ID_backing;
            }
            set
            {
                ID_backing = value;
            }
        }

        public global::System.String Name
        {
            get
            {
                return Name_backing;
            }
            set
            {
                Name_backing = value;
            }
        }

        public global::System.String Version
        {
            get
            {
                return Version_backing;
            }
            set
            {
                Version_backing = value;
            }
        }

        public global::System.String AccessToken
        {
            get
            {
                return AccessToken_backing;
            }
            set
            {
                AccessToken_backing = value;
            }
        }

        public AgentInformation()
        {
        }
    }
}
