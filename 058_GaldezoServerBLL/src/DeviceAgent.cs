/*
 * Carries a device agent's version and last contact time as a read-only REST resource, built
 * either from a device record or from explicit values.
 */
using System;
using Galdezo.Rest;

using DAL = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class DeviceAgent
    {
        #region Constructor

        /// <summary>
        /// The record must hold a parseable agent version and a LastContact value, or Version.Parse
        /// or .Value throws.
        /// </summary>
        internal DeviceAgent(DAL.Device data)
        {
            Version     = Version.Parse(data.AgentVersion);
            LastContact = data.LastContact.Value;
        }

        public DeviceAgent( Version version, DateTime lastContact )
        {
            Version     = version;
            LastContact = lastContact;
        }

        #endregion

        #region Properties

        [RestProperty(Searchable = true)] public Version Version { get; }
        [RestProperty()] public DateTime LastContact { get; }
        
        #endregion
    }
}
