namespace Galdezo.Server.BLL
{
    public enum AuthorizationCheck
    {
        /// <summary>
        /// Skip doing any authorization checks on an object being changed.
        /// </summary>
        Skip = 0,

        /// <summary>
        /// Validate authorization on an object being changed.
        /// </summary>
        Validate = 1,
    }
}
