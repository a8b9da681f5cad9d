/*
 * Enumerates registration types, numbered 0 through 3 in order.
 */
namespace Galdezo.Agent.Config
{
    public enum RegistrationType
    {
        User,
        Credentials,
        Certificate,
        CertificateEnrollment,
        /// <summary>
        /// Pinned at 99, so it keeps that value if more sequential members are added.
        /// </summary>
        AgentAuth = 99,
    }

}
