/*
 * Builds the registration data the agent sends to the server in a refresh request.
 * BuildRegistrationInfo tries each option in turn. First it can register the agent's own public
 * key. Next it can send a short-lived token signed by the agent certificate. Then it uses the
 * configured method: username and password, a token encrypted to a deployed certificate, or a
 * token signed by an enrollment certificate. If none of these applies, it falls back to a plain
 * User registration. The agent certificate and its public key are cached in static fields; the
 * certificate is looked up in the device store or created there as a self-signed RSA certificate.
 * Registration certificates are looked for in a deployed registration.pfx file, then in the device
 * store by the configured thumbprint, then by the configured issuer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Galdezo.Agent.Config;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Common;
using Galdezo.Jwt;
using Galdezo.Logger;
using CertificateStore = Galdezo.Agent.Shared.CertificateStore;

namespace Galdezo.Agent.BLL;

internal static class AgentCredentials
{
    internal enum CredentialKind
    {
        None = 0,
        Primary = 1,
        Secondary = 2
    }

    /// <summary>
    /// Subject distinguished name of the agent's own certificate; the same text is used literally
    /// for the store lookup, the Windows key container name and the certificate request.
    /// </summary>
    private const string AuthenticationSubject = "CN=Galdezo Agent Authentication";
    /// <summary>
    /// Cached agent certificate, cleared by GetAgentCertificate once it is no longer within its
    /// validity period or its private key can no longer be used.
    /// </summary>
    private static X509Certificate2 agentCertificate;
    /// <summary>
    /// Cached JSON Web Key text of the agent certificate, filled on first use and never reset in
    /// this class.
    /// </summary>
    private static string? agentPublicKey;

    /// <summary>
    /// Returns false outside the NotBefore/NotAfter window, compared in UTC. When requirePrivateKey
    /// is set, a private key must also be present. On Windows the key is probed by loading it for
    /// its algorithm; unknown key types or any exception count as invalid. On other platforms only
    /// HasPrivateKey is checked.
    /// </summary>
    private static bool IsValid(X509Certificate2 certificate, bool requirePrivateKey)
    {
        var now = DateTime.UtcNow;
        if (now < certificate.NotBefore.ToUniversalTime() || now > certificate.NotAfter.ToUniversalTime())
            return false;

        if (requirePrivateKey)
        {
            if (!certificate.HasPrivateKey)
                return false;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    switch (certificate.GetKeyType())
                    {
                        case X509Certificate2KeyType.RSA:
                            // The returned key is discarded; the call only checks that the private
                            // key can be opened, which throws if access fails.
                            certificate.GetRSAPrivateKey();
                            break;
                        case X509Certificate2KeyType.DSA:
                            certificate.GetDSAPrivateKey();
                            break;
                        case X509Certificate2KeyType.ECDsa:
                            certificate.GetECDsaPrivateKey();
                            break;
                        default:
                            return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        return true;
    }
    private static X509Certificate2 GetAgentCertificate(bool createIfMissing)
    {
        // The cached certificate is checked again on every call, so an expired or unusable one
        // leads to a fresh store search instead of being returned.
        if (agentCertificate != null)
        {
            if (IsValid(agentCertificate, true))
                return agentCertificate;

            agentCertificate = null;
        }

        // Every certificate with the agent subject is checked. Invalid ones are deleted from the
        // store by thumbprint. If several are valid, the last one enumerated stays cached.
        foreach (var certificate in CertificateStore.Find(CertificateStore.StoreType.Device, X509FindType.FindBySubjectDistinguishedName, "CN=Galdezo Agent Authentication", false))
        {
            if (!IsValid(certificate, true))
            {
                LogManager.Write(LogLevel.Warning, "Found Galdezo Agent Auth certificate with thumbprint \"" + certificate.Thumbprint + "\", but the certificate is not valid for this device.");
                CertificateStore.FindAndDelete(CertificateStore.StoreType.Device, X509FindType.FindByThumbprint, certificate.Thumbprint, false);
                continue;
            }

            agentCertificate = certificate;
        }

        // With createIfMissing false this returns null when nothing valid was found, so
        // HasAgentCertificate and CreateAgentAuthToken never create a certificate.
        if (agentCertificate != null || !createIfMissing)
            return agentCertificate;

        RSACryptoServiceProvider rsa = null;
        // The time is taken once so the new certificate is valid from now until exactly ten years
        // later.
        var now = DateTime.UtcNow;
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                // On Windows we need machine keystore (<see cref="CspProviderFlags" />) for services, since we are running as services not in the context of a user.
                rsa = new RSACryptoServiceProvider(2048, new CspParameters
                {
                    Flags = CspProviderFlags.UseMachineKeyStore,
                    KeyContainerName = "CN=Galdezo Agent Authentication"
                });
            else
                rsa = new RSACryptoServiceProvider(2048);

            // Self-signed request over the 2048-bit RSA key, signed with SHA-256 and PKCS#1 v1.5
            // padding.
            var request = new CertificateRequest("CN=Galdezo Agent Authentication", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            agentCertificate = request.CreateSelfSigned(now, now.AddYears(10));
        }
        finally
        {
            // The provider is disposed whether or not certificate creation succeeded.
            rsa?.Dispose();
        }

        LogManager.Write(LogLevel.Info, "New self-signed certificate has been created and will be used for Agent authentication. Certificate thumbprint: \"" + agentCertificate.Thumbprint + "\".");
        // Storing the new certificate in the device store lets later calls and restarts find it
        // through the subject lookup above.
        CertificateStore.Add(CertificateStore.StoreType.Device, agentCertificate);
        return agentCertificate;
    }
    private static string? GetAgentPublicKey()
    {
        if (agentPublicKey != null)
            return agentPublicKey;
        // Passing true means asking for the public key creates the agent certificate when none
        // exists yet.
        return agentPublicKey = GetAgentCertificate(true)?.AsJsonWebKey("auth_jwk", false).ToString();
    }
    /// <summary>
    /// Returns a compact RS256 JWS signed with the agent certificate, or null when no valid agent
    /// certificate exists, so the caller can fall back to another method. The claims allow a
    /// 65-second window, from 5 seconds before now to 60 seconds after, with the trimmed host name
    /// as the device name.
    /// </summary>
    private static string? CreateAgentAuthToken()
    {
        var certificate = GetAgentCertificate(false);
        if (certificate == null)
            return null;

        var now = DateTime.UtcNow;
        var signature = new JsonWebSignature(new JwsHeader(JwsAlgorithm.RS256)
        {
            KeyId = certificate.GetJsonWebKeyId()
        }, new JwtClaimsSet
        {
            [TokenClaims.TOKEN_TYPE_KEY] = TokenType.DeviceRegistration,
            [TokenClaims.TOKEN_UNIQUE_DEVICE_NAME_KEY] = Dns.GetHostName().Trim(),
            [TokenClaims.TOKEN_NOT_BEFORE_KEY] = now.AddSeconds(-5),
            [TokenClaims.TOKEN_EXPIRES_KEY] = now.AddSeconds(60)
        });
        signature.Sign(certificate);
        return signature.ToString();
    }
    /// <summary>
    /// Returns null right away unless the configured registration type equals the requested one.
    /// Otherwise the deployed file is checked first, then a store search by thumbprint, then by
    /// issuer. Failures are logged and lead to null instead of an exception.
    /// </summary>
    private static X509Certificate2 FindRegistrationCertificate(RegistrationType registrationType)
    {
        var configuredType = Configuration.Agent.Registration.Type;
        if (configuredType != registrationType)
            return null;

        try
        {
            var thumbprint = Configuration.Agent.Registration.CertificateThumbprint;
            var issuer = Configuration.Agent.Registration.CertificateIssuer;
            var deployedPath = Path.Combine(Configuration.DataPath, "registration.pfx");
            if (File.Exists(deployedPath))
            {
                try
                {
                    // The file is opened without a password; the key flags place any private key
                    // in the machine key set and keep it after the object is released.
                    var deployed = new X509Certificate2(deployedPath, (string?)null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                    // A private key is required only for CertificateEnrollment, whose token is
                    // signed with it.
                    if (!IsValid(deployed, registrationType == RegistrationType.CertificateEnrollment))
                        throw new Exception("The deployed certificate is not valid.");

                    // For the Certificate type the deployed file must hold only a public key,
                    // since that certificate is used only to encrypt the token.
                    if (registrationType == RegistrationType.Certificate && deployed.HasPrivateKey)
                        throw new Exception("The deployed certificate has a private key.");

                    // Installing the certificate and deleting the file happen only when a
                    // thumbprint is configured. Without one the file's certificate is returned and
                    // the file is kept for the next call.
                    if (!string.IsNullOrWhiteSpace(thumbprint))
                    {
                        if (!string.Equals(deployed.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                            throw new Exception($"The deployed certificate with thumbprint \"{deployed.Thumbprint}\" does not match the specified thumbprint, \"{thumbprint}\".");

                        if (CertificateStore.Find(CertificateStore.StoreType.Device, X509FindType.FindByThumbprint, thumbprint, false).Any())
                        {
                            LogManager.Write(LogLevel.Info, "Already installed certificate with thumbprint \"" + deployed.Thumbprint + "\" found.");
                        }
                        else
                        {
                            LogManager.Write(LogLevel.Info, "New certificate with thumbprint \"" + deployed.Thumbprint + "\" found and being installed.");
                            CertificateStore.Add(CertificateStore.StoreType.Device, deployed);
                        }

                        // Once deleted, later calls find the certificate through the thumbprint
                        // search in the store.
                        File.Delete(deployedPath);
                    }

                    return deployed;
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Warning, "Invalid registration certificate file \"" + deployedPath + "\" deployed. Looking for another certificate matching the deployed certificate's thumbprint or the deployed certificate.", ex);
                }
            }

            if (!string.IsNullOrWhiteSpace(thumbprint))
            {
                // The first store certificate with the thumbprint that passes validation is
                // returned; invalid matches are only logged, not deleted.
                foreach (var certificate in CertificateStore.Find(CertificateStore.StoreType.Device, X509FindType.FindByThumbprint, thumbprint, false))
                {
                    if (!IsValid(certificate, registrationType == RegistrationType.CertificateEnrollment))
                    {
                        LogManager.Write(LogLevel.Info, "Invalid certificate with thumbprint \"" + certificate.Thumbprint + "\" found.");
                        continue;
                    }

                    return certificate;
                }

                LogManager.Write(LogLevel.Warning, "The specified thumbprint, \"" + thumbprint + "\", does not match any valid certificate.");
            }

            if (!string.IsNullOrWhiteSpace(issuer))
            {
                // Issuer matching is tried only after the thumbprint search failed or no
                // thumbprint was configured.
                foreach (var certificate in CertificateStore.Find(CertificateStore.StoreType.Device, X509FindType.FindByIssuerName, issuer, false))
                {
                    if (!IsValid(certificate, registrationType == RegistrationType.CertificateEnrollment))
                    {
                        LogManager.Write(LogLevel.Info, "Invalid certificate with thumbprint \"" + certificate.Thumbprint + "\" found.");
                        continue;
                    }

                    return certificate;
                }

                LogManager.Write(LogLevel.Warning, "A certificate with matching issuer, \"" + issuer + "\", was not found.");
            }

            return null;
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Warning, "Unable to find registration certificate.", ex);
            return null;
        }
    }
    /// <summary>
    /// Encrypts the registration claims with RSA-OAEP to the deployed certificate's public key,
    /// with Deflate compression. Only the holder of the matching private key can read them. The
    /// claim window is the same as in CreateAgentAuthToken. Returns null when no matching
    /// Certificate-type registration certificate is found.
    /// </summary>
    private static string CreateProtectedCertificateToken()
    {
        var certificate = FindRegistrationCertificate(RegistrationType.Certificate);
        if (certificate == null)
            return null;

        LogManager.Write(LogLevel.Info, "Sending self-authenticating registration certificate with thumbprint \"" + certificate.Thumbprint + "\".");
        var now = DateTime.UtcNow;
        var encryption = new JsonWebEncryption(new JweHeader(JweAlgorithm.RSA_OAEP)
        {
            Compression = JweCompression.Deflate,
            KeyId = certificate.GetJsonWebKeyId()
        }, new JwtClaimsSet
        {
            [TokenClaims.TOKEN_TYPE_KEY] = TokenType.DeviceRegistration,
            [TokenClaims.TOKEN_UNIQUE_DEVICE_NAME_KEY] = Dns.GetHostName().Trim(),
            [TokenClaims.TOKEN_NOT_BEFORE_KEY] = now.AddSeconds(-5),
            [TokenClaims.TOKEN_EXPIRES_KEY] = now.AddSeconds(60)
        });
        encryption.Encrypt(certificate);
        return encryption.ToString();
    }
    /// <summary>
    /// Signs the claims with the enrollment certificate's private key and embeds that certificate
    /// as a signing JWK. This lets the receiver check the signature from the token itself.
    /// </summary>
    private static string? CreateUnprotectedCertificateToken()
    {
        var certificate = FindRegistrationCertificate(RegistrationType.CertificateEnrollment);
        if (certificate == null)
            return null;

        LogManager.Write(LogLevel.Info, "Sending unprotected registration certificate with thumbprint \"" + certificate.Thumbprint + "\".");
        var now = DateTime.UtcNow;
        var key = new JsonWebKey
        {
            Id = certificate.GetJsonWebKeyId(),
            Usage = "sig"
        };
        key.Set(certificate, false);
        // The chain given to the key holds only the certificate itself.
        var chain = new X509Certificate2Collection { certificate };
        key.SetChain(certificate, chain, true, true);
        var signature = new JsonWebSignature(new JwsHeader(JwsAlgorithm.RS256)
        {
            KeyId = certificate.GetJsonWebKeyId()
        }, new JwtClaimsSet
        {
            [TokenClaims.TOKEN_TYPE_KEY] = TokenType.DeviceRegistration,
            [TokenClaims.TOKEN_UNIQUE_DEVICE_NAME_KEY] = Dns.GetHostName().Trim(),
            [TokenClaims.TOKEN_NOT_BEFORE_KEY] = now.AddSeconds(-5),
            [TokenClaims.TOKEN_EXPIRES_KEY] = now.AddSeconds(60),
            [TokenClaims.TOKEN_CERTIFICATE_KEY] = key
        });
        signature.Sign(certificate);
        return signature.ToString();
    }

    /// <summary>
    /// Checks for a valid stored agent certificate without ever creating one.
    /// </summary>
    public static bool HasAgentCertificate()
    {
        return GetAgentCertificate(false) != null;
    }

    /// <summary>
    /// Choices are made in a fixed order, and the first usable one wins. Every path except the
    /// agent-auth token attaches the agent public key, which can create the agent certificate.
    /// Example: with type Certificate and no matching certificate, CreateProtectedCertificateToken
    /// returns null and the final User registration is returned.
    /// </summary>
    public static RefreshRequest.RegistrationInfo BuildRegistrationInfo(Zone zone, bool registerPublicKey)
    {
        if (registerPublicKey)
            return new RefreshRequest.RegistrationInfo
            {
                Type = RefreshRequest.RegistrationType.User,
                AgentAuthRegistration = GetAgentPublicKey()
            };

        // If the zone accepts agent authentication but no agent certificate exists, the token is
        // null and the configured method is tried instead.
        if (zone.AgentAuthenticated)
        {
            var webTokenSelf = CreateAgentAuthToken();
            if (webTokenSelf != null)
                return new RefreshRequest.RegistrationInfo
                {
                    Type = RefreshRequest.RegistrationType.AgentAuthToken,
                    AgentAuthToken = webTokenSelf
                };
        }

        if (Configuration.Agent.Registration.Type == RegistrationType.Credentials)
        {
            // Both username and password must be non-empty; otherwise the configured Credentials
            // type falls through to the default User registration.
            if (!string.IsNullOrEmpty(Configuration.Agent.Registration.Username) && !string.IsNullOrEmpty(Configuration.Agent.Registration.Password))
                return new RefreshRequest.RegistrationInfo
                {
                    Type = RefreshRequest.RegistrationType.Credentials,
                    UserName = Configuration.Agent.Registration.Username,
                    Password = Configuration.Agent.Registration.Password,
                    AgentAuthRegistration = GetAgentPublicKey()
                };
        }
        else if (Configuration.Agent.Registration.Type == RegistrationType.Certificate)
        {
            var protectedCertificate = CreateProtectedCertificateToken();
            if (protectedCertificate != null)
                return new RefreshRequest.RegistrationInfo
                {
                    Type = RefreshRequest.RegistrationType.Certificate,
                    Certificate = protectedCertificate,
                    AgentAuthRegistration = GetAgentPublicKey()
                };
        }
        else if (Configuration.Agent.Registration.Type == RegistrationType.CertificateEnrollment)
        {
            var unprotectedCertificate = CreateUnprotectedCertificateToken();
            if (unprotectedCertificate != null)
                return new RefreshRequest.RegistrationInfo
                {
                    Type = RefreshRequest.RegistrationType.CertificateEnrollment,
                    Certificate = unprotectedCertificate,
                    AgentAuthRegistration = GetAgentPublicKey()
                };
        }

        return new RefreshRequest.RegistrationInfo
        {
            Type = RefreshRequest.RegistrationType.User,
            AgentAuthRegistration = GetAgentPublicKey()
        };
    }
}
