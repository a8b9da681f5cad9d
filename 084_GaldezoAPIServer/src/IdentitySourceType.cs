namespace Galdezo.API.Server
{
    #region #enum:IdentitySourceType
    /// <summary>
    /// #enum:IdentitySourceType
    /// #type:enum
    /// #layout:standard
    /// #description:Source type of identity
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum IdentitySourceType
    {
        /// <summary>Local</summary>
        /// <value>0</value>
        Local,
        /// <summary>AzureAD</summary>
        /// <value>1</value>
        AzureAD,
        /// <summary>AD</summary>
        /// <value>2</value>
        AD,
        /// <summary>eDir</summary>
        /// <value>3</value>
        eDir
    }
    #endregion
}
