/*
 * Tells credentials kept locally apart from credentials that are stored.
 */
namespace Galdezo.Agent.BLL
{
    public enum CredentialState
    {
        Local,
        Stored
    }
}
