namespace Galdezo.Deploy
{
    /// <summary>
    /// The agent that runs the handlers: the program that loads this library sets <see cref="agent"/>
    /// before it runs actions and filters, and the handlers reach content and the user's session through it.
    /// </summary>
    public abstract class Agent
    {
        public static Agent agent;

        /// <summary>
        /// Makes the content available on this device and returns its local path.
        /// </summary>
        /// <param name="extension">The extension (or file name) the local copy should end with.</param>
        public abstract string GetContent(DeployContext context, Content content, string extension, ContentType type);

        /// <summary>
        /// Opens the address in the user's session; false when it could not be handed on.
        /// </summary>
        public abstract bool OpenUrl(DeployContext context, string url, string target, bool hidden, int closeAfter);
    }
}
