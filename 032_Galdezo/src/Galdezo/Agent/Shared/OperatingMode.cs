namespace Galdezo.Agent.Shared
{
    /// <summary>
    /// Suppported operating modes.
    /// </summary>
    public enum OperatingMode
    {
        /// <summary>
        /// The mode is indetermined.
        /// </summary>
        Unknown,

        /// <summary>
        /// Communicates with the Shell through the UserHost interface
        /// </summary>
        Normal,

        /// <summary>
        /// Spawns a child process to execute everything and communicates with the Shell through the UserHost interface.
        /// </summary>
        Background,

        /// <summary>
        /// All Shell calls are mirrored to the UserHost interface, however no interaction will will occur with the user.
        /// </summary>
        Hidden
    }
}
