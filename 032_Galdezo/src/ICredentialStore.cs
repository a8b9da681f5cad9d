using System.Collections.Generic;
using Galdezo.Agent.Shared.Credentials;

/// <summary>
/// Credentials are keyed by target plus type, so the same target can hold one generic and one
/// domain credential.
/// </summary>
internal interface ICredentialStore
{
    Credential CreateCredential(string target, CredentialType type);
    bool       TryGetCredential(string target, CredentialType type, out Credential credential);

    void     RemoveCredential(Credential credential);
    bool     CredentialExists(string target, CredentialType type);
    Credential ReadCredential(string target, CredentialType type);
    IEnumerable<Credential> EnumerateCredentials();
}
