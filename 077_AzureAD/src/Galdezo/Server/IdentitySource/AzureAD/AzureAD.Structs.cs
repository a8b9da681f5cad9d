/*
 * Enumerations selecting the token kind, whether user photos are fetched, and which writes are
 * allowed.
 */
namespace Galdezo.Server.IdentitySource.AzureAD
{
    public enum TokenType
    {
        AccessToken,
        IdToken
    }

    public enum UserPhoto
    {
        Disabled,
        Enabled
    }

    public enum WriteMode
    {
        Disabled,
        GroupMembership
    }
}
