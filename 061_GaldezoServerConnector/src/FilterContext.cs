namespace Galdezo.Server.Connector
{
    /// <summary>
    /// The context a <see cref="Filter"/> is evaluated in on the agent.
    /// </summary>
    public enum FilterContext
    {
        Device,
        User,
        ElevatedUser
    }
}
