/*
 * Wraps a local identity source; it adds no properties of its own and only keeps the API object
 * typed to IdentitySourceLocal for ReleaseSerializationObject.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;


namespace Galdezo.Server.PowerShell.Types
{
    /// <summary>
    /// Represents a local identity source for 'standalone' instances.
    /// </summary>
    public class IdentitySourceLocal : IdentitySource
    {
        private readonly Galdezo.API.Server.V3.IdentitySourceLocal _Data;

        #region Constructors

        internal IdentitySourceLocal(Galdezo.API.Server.V3.IdentitySourceLocal inner) : base(inner)
        {
            this._Data = inner;
        }

        /// <summary>
        /// Hides the inherited method and returns the same object with the narrower type.
        /// </summary>
        internal new Galdezo.API.Server.V3.IdentitySourceLocal ReleaseSerializationObject()
        {
            return _Data;
        }

        #endregion   
    }
}
