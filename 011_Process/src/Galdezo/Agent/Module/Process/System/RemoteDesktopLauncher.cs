/*
 * Reads an RDP file into an immutable launcher and then starts a remote desktop session from it.
 * Load keeps the joined file text and the path, takes an address from a "RDP.FileSettings." line,
 * and takes a lowercase certificate thumbprint from a base64 CMS blob on a "signscope:pub-key-"
 * line. On macOS, Launch opens the file with a found app through /usr/bin/open. On Windows it
 * tries three ways in turn: running mstscax.dll with /control after caching the credential in the
 * Credential Manager, driving the registered MSTSCLib.MsTscAx COM object through dynamic calls,
 * and finally starting mstsc.exe with the file. ProtectSecret and UnprotectSecret wrap DPAPI for
 * the cached secret and must be given the same key.
 */
using Galdezo.Agent.Shared.Credentials;
using Galdezo.Agent.Shared;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Galdezo.Logger;
using System.Security.Cryptography;
using Galdezo.Common;
using Galdezo.Vfs;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Galdezo.Agent.Module.Process;

/// <summary>
/// The trim-analysis suppressions cover the COM type lookup by ProgID and the
/// Activator.CreateInstance call made later in Launch.
/// </summary>
[UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2026:RequiresUnreferencedCode", Justification = "RDP classes fall outside of the dotnet framework and will not be stripped")]
[UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2072:DynamicallyAccessedMemberTypes.PublicConstructors", Justification = "RDP classes fall outside of the dotnet framework and will not be stripped")]
internal sealed class RemoteDesktopLauncher
{
    /// <summary>
    /// All file lines concatenated with no separator, so the original line breaks are dropped; the
    /// COM step assigns this to the control's RdpFileContents.
    /// </summary>
    internal required string Contents { get; init; }
    internal required string FilePath { get; init; }
    internal required string? Address { get; init; }
    internal required string? Thumbprint { get; init; }

    /// <summary>
    /// The private constructor together with the required init properties means instances can only
    /// be created through Load.
    /// </summary>
    private RemoteDesktopLauncher()
    {
    }

    /// <summary>
    /// Reads the whole file synchronously, so a missing or unreadable file surfaces as a
    /// File.ReadAllLines exception. When several lines match a prefix, the last one wins for both
    /// address and thumbprint, because each match overwrites the earlier value.
    /// </summary>
    internal static RemoteDesktopLauncher Load(string path)
    {
        var allLines = File.ReadAllLines(path);
        string contents = string.Join("", allLines);

        string? address = null;
        string? thumbprint = null;

        foreach (string line in allLines)
        {
            // Prefix matches ignore case; the value kept is the text from index 15 on, trimmed of
            // surrounding whitespace.
            if (line.StartsWith("RDP.FileSettings.", StringComparison.OrdinalIgnoreCase))
            {
                address = line[15..].Trim();
            }
            else if (line.StartsWith("signscope:pub-key-", StringComparison.OrdinalIgnoreCase))
            {
                // The base64 text starts at index 12 of the line, and whitespace is removed first
                // so that wrapped blobs still decode. The first 12 decoded bytes are skipped and
                // only the rest goes to SignedCms.Decode; a blob shorter than 12 bytes gives a
                // negative array size and throws.
                byte[] cms = Convert.FromBase64String(line[12..].RemoveWhitespace());
                byte[] message = new byte[cms.Length - 12];
                Array.Copy(cms, 12, message, 0, message.Length);

                SignedCms signedCms = new();
                signedCms.Decode(message);
                if (signedCms.SignerInfos != null)
                {
                    // The signer's own certificate comes first: the first SignerInfo that carries
                    // a certificate supplies the thumbprint.
                    foreach (SignerInfo signerInfo in signedCms.SignerInfos)
                    {
                        if (signerInfo.Certificate != null)
                        {
                            thumbprint = signerInfo.Certificate.Thumbprint;
                            break;
                        }
                    }
                }

                // Fallback: picks the first embedded certificate that is not a CA and whose Key
                // Usage, if present, includes DigitalSignature. Extensions are matched by OID
                // friendly name, and a certificate with neither extension counts as a signing
                // certificate.
                if (thumbprint == null)
                {
                    foreach (X509Certificate2 cert in signedCms.Certificates)
                    {
                        bool isSigningCert = true;
                        foreach (var ex in cert.Extensions)
                        {
                            if (ex.Oid.FriendlyName == "Key Usage" && !(ex as X509KeyUsageExtension).KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature))
                            {
                                isSigningCert = false;
                                break;
                            }
                            if (ex.Oid.FriendlyName == "Basic Constraints" && (ex as X509BasicConstraintsExtension).CertificateAuthority)
                            {
                                isSigningCert = false;
                                break;
                            }
                        }
                        if (isSigningCert)
                        {
                            thumbprint = cert.Thumbprint;
                            break;
                        }
                    }
                }

                // Last resort: the last certificate in the embedded collection, taken with no
                // usage checks.
                if (thumbprint == null)
                {
                    thumbprint = signedCms.Certificates[^1].Thumbprint;
                }

                // X509 thumbprints come as uppercase hex and are stored lowercase, e.g. AB12
                // becomes ab12.
                if (!string.IsNullOrEmpty(thumbprint))
                {
                    thumbprint = thumbprint.ToLowerInvariant();
                }
            }
        }

        return new RemoteDesktopLauncher()
        {
            Contents = contents,
            FilePath = path,
            Thumbprint = thumbprint,
            Address = address,
        };
    }

    /// <summary>
    /// Uses DPAPI with CurrentUser scope, so only the same Windows user can unprotect the result.
    /// The key and the secret are each encoded as UTF-16 and given two trailing zero bytes; for key
    /// "ab" the entropy is 4 + 2 = 6 bytes. Because the key serves as entropy, UnprotectSecret must
    /// receive the identical storage key. Other platforms throw NotImplementedException.
    /// </summary>
    private static byte[] ProtectSecret(string key, string secret)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            byte[] buffer = Encoding.Unicode.GetBytes(key);
            byte[] entropy = new byte[buffer.Length + 2];
            Buffer.BlockCopy(buffer, 0, entropy, 0, buffer.Length);

            buffer = Encoding.Unicode.GetBytes(secret);
            byte[] data = new byte[buffer.Length + 2];
            Buffer.BlockCopy(buffer, 0, data, 0, buffer.Length);

            return ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
        }
        else
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Rebuilds the same entropy as ProtectSecret and strips the two trailing zero bytes from the
    /// decrypted data. A result of two bytes or fewer, such as an empty secret stored as only the
    /// terminator, yields null. DPAPI failures propagate, and the caller treats them as no stored
    /// value.
    /// </summary>
    private static string? UnprotectSecret(string key, byte[] protectedData)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            byte[] keyBytes = Encoding.Unicode.GetBytes(key);
            byte[] entropy = new byte[keyBytes.Length + 2];
            Buffer.BlockCopy(keyBytes, 0, entropy, 0, keyBytes.Length);

            byte[] data = ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
            if (data.Length > 2)
            {
                return Encoding.Unicode.GetString(data, 0, data.Length - 2);
            }
            else
            {
                return null;
            }
        }
        else
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Returns after the first way that starts without throwing; on Windows each failed attempt is
    /// logged and falls through to the next. Passing false for useControl skips the mstscax.dll
    /// step and goes straight to the COM object attempt. On platforms other than macOS and Windows
    /// nothing happens.
    /// </summary>
    internal void Launch(ExecuteContext context, NetworkCredential? credential, bool useControl = true)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // The second app name is searched only when the first is not found; if neither is
            // found, an AgentException is thrown.
            string? atRemote = MacApp.FindApp("Microsoft Remote Desktop.app", null);
            if (atRemote == null)
            {
                atRemote =  MacApp.FindApp("Windows App.app", null);
            }

            if (atRemote == null)
            {
                throw new AgentException("Microsoft Remote Desktop not found");
            }

            // open --reveal receives the app path and then the file; the process handle is
            // disposed at once without waiting for exit.
            var psi = new ProcessStartInfo("/usr/bin/open");
            psi.ArgumentList.Add("--reveal");
            psi.ArgumentList.Add(atRemote);
            psi.ArgumentList.Add(FilePath);
            psi.WindowStyle = ProcessWindowStyle.Normal;
            using (var p = global::System.Diagnostics.Process.Start(psi)) { };
            return;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            if (useControl == true)
            {
                LogManager.Write(LogLevel.Debug, "Attempting to utilize the mstscax.dll Active-X control");

                // Looks under Program Files first and then under System32; the second path is
                // checked again below, and if it is still absent this step is skipped.
                string? mstscAXLibrary = context.Variables.Parse("{localmachine:ProgramFiles}\\Remote Desktop\\mstscax.dll");
                if ( !VfsFile.Open( mstscAXLibrary, null ).Exists )
                {
                    // try the alternative location
                    mstscAXLibrary = context.Variables.Parse("{localmachine:Windir}\\System32\\mstscax.dll");
                }

                if (!VfsFile.Open(mstscAXLibrary, null).Exists)
                {
                    LogManager.Write(LogLevel.Info, "mstscax.dll can not be found on the workstation, attempting shellexecute of RDP file");
                }
                else
                {

                    // Both the credential key and this step need Address; without it the code
                    // falls through to the later attempts.
                    if ( Address == null )
                    {
                        LogManager.Write(LogLevel.Info, "Could not determine library path in registry, attempting to register using pub-key, giving up");
                    }
                    else
                    {

                        LogManager.Write(LogLevel.Debug, "Library location:" + Address);

                        if (credential != null)
                        {
                            try
                            {

                                // The key combines a fixed prefix, the address and the user name,
                                // e.g. address host1 and user bob give
                                // Galdezo.Agent_DialogData:host1:bob, so each address and user
                                // pair gets its own entry.
                                var storageKey = "Galdezo.Agent_DialogData:" + Address + ":" + credential.UserName;
                                if (CredentialManager.TryGetCredential(storageKey, CredentialType.Generic, out Shared.Credentials.Credential? storedCredential))
                                {

                                    string? pwd;
                                    try {
                                        // A stored secret that is missing or cannot be decrypted
                                        // is treated as absent, which forces an overwrite below.
                                        pwd = storedCredential.Secret  != null ? UnprotectSecret(storageKey, storedCredential.Secret) : null;
                                    } catch {
                                        pwd = null;
                                    }

                                    // Writes only when the stored password is absent or differs
                                    // under ordinal comparison, so an unchanged password causes no
                                    // write.
                                    if (pwd == null || String.Equals(pwd, credential.Password) == false)
                                    {
                                        LogManager.Write(LogLevel.Debug, "Updating registry location for " + Address + ", user " + credential.UserName);

                                        // the stored value differs, so it is updated
                                        storedCredential.Secret = ProtectSecret(storageKey, credential.Password);
                                        storedCredential.Persistance = CredentialPersistence.Device;
                                        CredentialManager.SetCredential(storedCredential);
                                    }

                                }
                                else
                                {
                                    LogManager.Write(LogLevel.Debug, "Creating registry location for " + Address + ", user " + credential.UserName);

                                    // the value did not exist, so it is created
                                    storedCredential = CredentialManager.Create(storageKey, CredentialType.Generic);
                                    storedCredential.Persistance = CredentialPersistence.Device;
                                    storedCredential.UserName = credential.UserName;
                                    storedCredential.Secret = ProtectSecret(storageKey, credential.Password);

                                    CredentialManager.SetCredential(storedCredential);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure while caching the credential is only logged at debug
                                // level, and the launch continues.
                                LogManager.Write(LogLevel.Debug, "Could not store credential", ex);

                            }
                        }
                        try
                        {

                            // Paths and user names are wrapped in quotes with embedded quotes
                            // doubled, e.g. C:\a"b.rdp becomes "C:\a""b.rdp".
                            string options = "\"" + FilePath.Replace("\"", "\"\"") + "\"";


                            if (credential != null)
                            {
                                LogManager.Write(LogLevel.Debug, "Adding username parameter: " + credential.UserName);

                                options += " /u:\"" + credential.UserName.Replace("\"", "\"\"") + "\"";
                            }
                            else
                            {
                                // Without a credential, a parameters:RDP.ActiveXControl.Username
                                // variable is used if it is defined; otherwise no /u: argument is
                                // passed.
                                string? providedUsername = context.Variables.Get("parameters:RDP.ActiveXControl.Username", false);
                                if (providedUsername != null)
                                {
                                    LogManager.Write(LogLevel.Debug, "Adding username parameter (user defined): " + providedUsername);

                                    options += " /u:\"" + providedUsername.Replace("\"", "\"\"") + "\"";
                                }
                                else
                                {
                                    LogManager.Write(LogLevel.Debug, "No username passed to control, using the default behavior");
                                }
                            }

                            options += " /control";

                            // The DLL path is started as the executable, with the quoted file, the
                            // optional /u: and /control as arguments; a start failure is logged
                            // and the next attempt runs.
                            var psi = new ProcessStartInfo(mstscAXLibrary, options);
                            psi.WindowStyle = ProcessWindowStyle.Normal;
                            using (var p = global::System.Diagnostics.Process.Start(psi)) { };
                            return;

                        }
                        catch (Exception ex)
                        {
                            LogManager.Write(LogLevel.Debug, "Could not execute mstsc, using ShellExecute", ex);
                        }
                    }
                }

            }

            // The COM step needs both an address and a thumbprint; if either is missing, a warning
            // is logged and the code goes straight to mstsc.exe.
            if (string.IsNullOrEmpty(Address))
            {
                LogManager.Write(LogLevel.Warning, "No public key located, product signature could not be validated");
            }
            else if (Thumbprint == null)
            {
                LogManager.Write(LogLevel.Warning, "Control library could not be determined, no public key located");
            }
            else
            {
                try
                {
                    // The ProgID lookup returns null when the class is not registered, which is
                    // logged and falls through. Calls on the instance are late-bound through
                    // dynamic, so member mismatches surface only as runtime exceptions, which the
                    // outer catch logs.
                    Type? AXType = Type.GetTypeFromProgID("MSTSCLib.MsTscAx");

                    if (AXType != null)
                    {

                        dynamic AXControl = Activator.CreateInstance(AXType)!;
                        dynamic AXShell = AXControl.Shell;
                        try
                        {
                            // The install call runs only when the first status check returns true;
                            // its failure is logged but does not stop the connection attempt.
                            if ((bool)AXShell.CheckInstallStatus(Address, false))
                            {
                                AXShell.InstallAxControl(Address);
                            }

                        }
                        catch (Exception ex)
                        {
                            LogManager.Write(LogLevel.Warning, "Installation failed", ex);
                        }

                        LogManager.Write(LogLevel.Debug, $"Instantiated on context thread: {Address}, username: {credential.UserName}, thumbprint: {Thumbprint}");

                        // Passes address, user name, password, thumbprint and the literal
                        // arguments 15 and 0 to the COM object as they stand.
                        AXShell.RegisteredExtenderInfo(Address, credential.UserName, credential.Password, Thumbprint, 15, 0);
                        try
                        {
                            // The second status check only chooses which log line is written;
                            // Connect is called in either case.
                            if (!(bool)AXShell.CheckInstallStatus(Address, true))
                            {
                                LogManager.Write(LogLevel.Warning, "Connection failed for unknown reason");
                            }
                            else
                            {

                                LogManager.Write(LogLevel.Debug, "Connection from context initiated");

                            }

                            AXShell.Connect(Address, credential.UserName);
                            LogManager.Write(LogLevel.Debug, "Connect() completed");

                        }
                        catch (Exception ex)
                        {
                            LogManager.Write(LogLevel.Warning, "Connection failed", ex);
                        }


                        // After the connection attempt, the file contents are assigned,
                        // AdvancedSettings is set to false and Disconnect is called. The method
                        // then returns even when Connect threw.
                        AXControl.RdpFileContents = Contents;
                        AXControl.AdvancedSettings = false;
                        AXControl.Disconnect();

                        LogManager.Write(LogLevel.Debug, "Completed");

                        return;

                    }
                    else
                    {
                        LogManager.Write(LogLevel.Warning, "ActiveX control not registered");
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Warning, "Control could not be instantiated", ex);
                }
            }

            // fall back to the shell
            var psi2 = new ProcessStartInfo(context.Variables.Parse("{localmachine:Windir}\\System32\\mstsc.exe"), "\"" + FilePath + "\"");
            psi2.WindowStyle = ProcessWindowStyle.Normal;
            // This last way runs whenever the earlier Windows attempts were skipped or failed; it
            // starts mstsc.exe from System32 with the quoted file path and disposes the handle
            // without waiting.
            using (var p = global::System.Diagnostics.Process.Start(psi2)) { };
        }
    }
}
