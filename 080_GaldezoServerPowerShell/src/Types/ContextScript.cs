/*
 * Script context wrapper with no extra properties. The Script text comes from the base Context,
 * and GetData returns the typed API object.
 */
namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class ContextScript : Context
    {
        private readonly API.ContextScript contextScript;

        #region Constructors

        internal ContextScript(API.ContextScript value) : base(value) => this.contextScript = value;

        #endregion Constructors

        #region Methods

        internal API.ContextScript GetData() => contextScript;

        #endregion Methods
    }
}
