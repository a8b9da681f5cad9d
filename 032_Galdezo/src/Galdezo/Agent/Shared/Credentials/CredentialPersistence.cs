namespace Galdezo.Agent.Shared.Credentials;

/// <summary>
/// Numeric values match the Win32 CRED_PERSIST constants and are cast directly from the native
/// field.
/// </summary>
public enum CredentialPersistence
{
    Session = 1,
    Device = 2,
    Roaming = 3
}
