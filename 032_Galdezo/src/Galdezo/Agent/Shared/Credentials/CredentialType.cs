namespace Galdezo.Agent.Shared.Credentials;

/// <summary>
/// Starts at 1 to match the native CRED_TYPE values it is mapped from.
/// </summary>
public enum CredentialType
{
    Generic = 1,
    DomainPassword = 2
}
