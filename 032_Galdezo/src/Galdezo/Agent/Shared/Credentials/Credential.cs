namespace Galdezo.Agent.Shared.Credentials;

/// <summary>
/// A record of the platform's credential store, keyed by target and type.
/// </summary>
public class Credential(string target, CredentialType type)
{
    public string Target { get; } = target;
    public CredentialType Type { get; } = type;
    public CredentialPersistence Persistance { get; set; }
    public string? TargetAlias { get; set; }
    public string? UserName { get; set; }
    public byte[]? Secret { get; set; }
    public DateTime LastModified { get; set; }
    public string? Comment { get; set; }
}
