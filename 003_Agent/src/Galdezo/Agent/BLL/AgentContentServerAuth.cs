/*
 * Lists the auth options: none, a content token, or query or header signatures.
 */
namespace Galdezo.Agent.BLL
{
    public enum AgentContentServerAuth
    {
        None,
        ContentToken,
        QuerySignature,
        HeaderSignature
    }
}
