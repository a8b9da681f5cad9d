/*
 * Plain data object for a server's ID and version string, with public setters and a parameterless
 * constructor; no value is checked, and a new instance holds Guid.Empty and null.
 */
namespace Galdezo.Agent.Rpc
{
    using System;

    public class ServerInformation
    {
        private global::System.Guid ID_backing;
        private global::System.String Version_backing;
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

        public ServerInformation()
        {
        }
    }
}
