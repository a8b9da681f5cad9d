using Galdezo.Agent.Shared;

/// <summary>
/// Forwards a credential or redirects from one URI to another, optionally persisting the mapping.
/// </summary>
internal interface IUriCredentialHandler
{
    void ForwardCredential(System.Uri source, Credential credential, System.Uri target, bool persist);
    void RedirectUri(System.Uri source, System.Uri target, bool persist);
}
