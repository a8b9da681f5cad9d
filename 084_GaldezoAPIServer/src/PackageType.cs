namespace Galdezo.API.Server
{
    #region #enum:PackageType
    /// <summary>
    /// #enum:PackageType
    /// #type:enum
    /// #layout:standard
    /// #description:Package type
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum PackageType
    {
        /// <summary>Install</summary>
        /// <value>0</value>
        Install,
        /// <summary>Launch</summary>
        /// <value>1</value>
        Launch,
        /// <summary>Web</summary>
        /// <value>2</value>
        Web,
        /// <summary>RemoteControl</summary>
        /// <value>4</value>
        RemoteControl = 4,
        /// <summary>AgentUpdate</summary>
        /// <value>101</value>
        AgentUpdate = 101,
        /// <summary>Deployment</summary>
        /// <value>102</value>
        Deployment,
        /// <summary>PersonalWeb</summary>
        /// <value>201</value>
        PersonalWeb = 201,
        /// <summary>PersonalLaunch</summary>
        /// <value>202</value>
        PersonalLaunch
    }
    #endregion
}
