/*
 * Keeps the agent's device certificates and installs certificates as trusted roots. On Linux the
 * device certificates live in PFX files under Configuration.DataPath; each call loads a file
 * whole, changes it in memory and writes it back. On any other platform the LocalMachine personal
 * store is used. Trusted roots go to the LocalMachine Root store on systems that are neither macOS
 * nor Linux, while macOS and Linux hand the certificate to system command-line tools started
 * through Start. Add, FindAndDelete and AddTrustedRoot serialize through one lock so their
 * read-modify-write cycles do not interleave; Find and FindFirst read without it.
 */
using Galdezo.Agent.Config;
using Galdezo.Logger;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;

namespace Galdezo.Agent.Shared
{
    /// <summary>
    /// Every public method takes a StoreType, of which Device is the only value, and each body
    /// picks its target by checking the operating system at run time.
    /// </summary>
    public static class CertificateStore
    {
        /// <summary>
        /// Store type
        /// </summary>
        public enum StoreType
        {
            /// <summary>
            /// Device store
            /// </summary>
            Device
        }

        /// <summary>
        /// Helper method
        /// </summary>
        /// <param name="path"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        static Process Start(string path, params string[] args)
        {
            // Shell execution is off because .NET only allows redirecting the standard streams
            // when UseShellExecute is false; all three are redirected so callers can read output
            // and feed input, as the macOS trust-settings steps do.
            ProcessStartInfo si = new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                RedirectStandardInput = true
            };
            foreach (string s in args)
            {
                // Null entries are dropped, so a caller can pass an optional argument as null
                // without producing an empty argument.
                if (s != null)
                {
                    // ArgumentList hands each value to the child as one separate argument, so
                    // paths containing spaces are not split or re-quoted.
                    si.ArgumentList.Add(s);
                }
            }
            return Process.Start(si);
        }

        /// <summary>
        /// Local lock object
        /// </summary>
        static object _lockObject = new object();

        /// <summary>
        /// Filename
        /// </summary>
        const string _filename = "device-certificate-store.pfx";

        /// <summary>
        /// Adds a certificate to the store
        /// </summary>
        /// <param name="storeType">Store type</param>
        /// <param name="certificate">Certificate</param>
        /// <returns></returns>
        public static bool Add(StoreType storeType, X509Certificate2 certificate)
        {
            try
            {
                lock (_lockObject)
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        // The Linux device store is a single PFX file; every Add imports all of it
                        // and, when changed, exports all of it again.
                        string file = Path.Combine(
                            Configuration.DataPath,
                            _filename
                        );
                        X509Certificate2Collection collection = new X509Certificate2Collection();
                        // When the file does not exist yet, the collection stays empty, the
                        // certificate is simply added, and the write below creates the file.
                        if (File.Exists(file))
                        {
                            collection.Import(file, "", X509KeyStorageFlags.Exportable);
                        }
                        bool exists = false;
                        bool updated = false;
                        // Find returns a new collection, so removing from collection inside this
                        // loop does not disturb the enumeration. Example: the file holds
                        // thumbprint T without a private key and the incoming T has one; the
                        // stored copy is removed, updated becomes true, exists stays false, and
                        // the incoming certificate is added and written.
                        foreach (var cert in collection.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false))
                        {
                            // A stored copy that differs only in having or lacking a private key
                            // is replaced, so the store ends up holding the variant the caller
                            // passed.
                            if (cert.HasPrivateKey != certificate.HasPrivateKey)
                            {
                                collection.Remove(cert);
                                updated = true;
                            }
                            else
                            {
                                exists = true;
                            }
                        }
                        if (!exists)
                        {
                            collection.Add(certificate);
                            updated = true;
                            LogManager.Write(LogLevel.Debug, "Added certificate " + certificate.Subject + " to store.");
                        }
                        // The file is rewritten only when something changed; a certificate already
                        // present with the same private-key state leaves the file untouched and
                        // still returns true.
                        if (updated)
                        {
                            File.WriteAllBytes(file, collection.Export(X509ContentType.Pfx, ""));
                            // Secure runs after every write because the write may have just
                            // created the file.
                            new FileInfo(file).Secure(FileSystemPermissions.ReadWrite, FileSystemPermissions.None);
                        }
                        return true;
                    }
                    else
                    {
                        using X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                        // OpenExistingOnly makes the open fail instead of creating a store; that
                        // exception lands in the catch and Add returns false.
                        store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadWrite);
                        bool exists = false;
                        // Same replace-or-keep logic as the Linux branch, without an updated flag
                        // because Add and Remove on an X509Store persist as they are called.
                        foreach (var cert in store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false))
                        {
                            if (cert.HasPrivateKey != certificate.HasPrivateKey)
                            {
                                store.Remove(cert);
                            }
                            else
                            {
                                exists = true;
                            }
                        }
                        if (!exists)
                        {
                            store.Add(certificate);
                            LogManager.Write(LogLevel.Debug, "Added certificate " + certificate.Subject + " to store.");
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable file or missing rights, is logged and
                // reported as false rather than thrown to the caller.
                LogManager.Write(LogLevel.Error, "Failed to add certificate " + certificate.Subject + " to store.", ex);
                return false;
            }
        }

        /// <summary>
        /// Searches certificates in store
        /// </summary>
        /// <param name="storeType">Store type</param>
        /// <param name="findType">Find type</param>
        /// <param name="findValue">Find value</param>
        /// <param name="validOnly">Valid only</param>
        /// <returns></returns>
        public static X509Certificate2Collection Find(StoreType storeType, X509FindType findType, object findValue, bool validOnly)
        {
            try
            {
                // On Linux the search runs over the collection imported from
                // trusted-root-store.pfx; a missing file yields an empty collection and so an
                // empty result.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    string file = Path.Combine(
                        Configuration.DataPath,
                        "trusted-root-store.pfx"
                    );
                    X509Certificate2Collection collection = new X509Certificate2Collection();
                    if (File.Exists(file))
                    {
                        collection.Import(file, "", X509KeyStorageFlags.Exportable);
                    }
                    // With validOnly true, X509Certificate2Collection.Find keeps only certificates
                    // that pass chain validation.
                    return collection.Find(findType, findValue, validOnly);
                }
                else
                {
                    using X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    // Without ReadWrite the flags open the store read-only, which is all a search
                    // needs.
                    store.Open(OpenFlags.OpenExistingOnly);
                    return store.Certificates.Find(findType, findValue, validOnly);
                }
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Error, $"Failed to find certificate in store {storeType}.", ex);
                // Failures return null instead of an empty collection, so callers must check for
                // null, as FindFirst does.
                return null!;
            }
        }

        /// <summary>
        /// Searches certificates in store
        /// </summary>
        /// <param name="storeType">Store type</param>
        /// <param name="findType">Find type</param>
        /// <param name="findValue">Find value</param>
        /// <param name="validOnly">Valid only</param>
        /// <returns></returns>
        public static X509Certificate2 FindFirst(StoreType storeType, X509FindType findType, object findValue, bool validOnly)
        {
            X509Certificate2Collection collection = Find(storeType, findType, findValue, validOnly);
            // A null result from a failed search and an empty match list both end in a null
            // return.
            if (collection != null && collection.Count > 0)
            {
                // With several matches the first in the collection's own order wins; nothing is
                // sorted by date or validity.
                return collection[0]!;
            }
            return null!;
        }

        /// <summary>
        /// Finds and delete certificates
        /// </summary>
        /// <param name="storeType">Store type</param>
        /// <param name="findType">Find type</param>
        /// <param name="findValue">Find value</param>
        /// <param name="validOnly">Valid only</param>
        /// <returns></returns>
        public static int FindAndDelete(StoreType storeType, X509FindType findType, object findValue, bool validOnly = false)
        {
            // result counts removals and is returned even when an exception is caught, so the
            // caller gets the count reached before the failure.
            var result = 0;
            try
            {
                lock (_lockObject)
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        string file = Path.Combine(
                            Configuration.DataPath,
                            "trusted-root-store.pfx"
                        );
                        X509Certificate2Collection collection = new X509Certificate2Collection();
                        if (File.Exists(file))
                        {
                            collection.Import(file, "", X509KeyStorageFlags.Exportable);
                        }
                        // Looping over Find's separate result lets entries be removed from
                        // collection safely. Example: three matches give three removals, result 3,
                        // and one rewrite of the file.
                        foreach (var cert in collection.Find(findType, findValue, validOnly))
                        {
                            collection.Remove(cert);
                            result++;
                            LogManager.Write(LogLevel.Debug, "Removed certificate " + cert.Subject + " from store.");
                        }
                        // With no match the file is not touched and 0 is returned.
                        if (result > 0)
                        {
                            File.WriteAllBytes(file, collection.Export(X509ContentType.Pfx, ""));
                            new FileInfo(file).Secure(FileSystemPermissions.ReadWrite, FileSystemPermissions.None);
                        }
                        return result;
                    }
                    else
                    {
                        using X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                        // ReadWrite is required for Remove; after this branch control leaves the
                        // lock and reaches the shared return of result.
                        store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadWrite);
                        foreach (var cert in store.Certificates.Find(findType, findValue, validOnly))
                        {
                            store.Remove(cert);
                            result++;
                            // Each removal is logged on its own, so the log lists every deleted
                            // subject.
                            LogManager.Write(LogLevel.Debug, "Removed certificate " + cert.Subject + " from store.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Error, $"Failed to find and delete certificate in store {storeType}.", ex);
            }
            return result;
        }

        /// <summary>
        /// Adds a certificate to trusted roots
        /// </summary>
        /// <param name="storeType">Store type</param>
        /// <param name="certificate">Certificate</param>
        /// <returns></returns>
        public static bool AddTrustedRoot(StoreType storeType, X509Certificate2 certificate)
        {
            try
            {
                lock (_lockObject)
                {
                    // Check if already installed
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                        {
                            // Read-only access is enough for this check; writing happens through
                            // the system tools below.
                            store.Open(OpenFlags.OpenExistingOnly);
                            foreach (var cert in store.Certificates)
                            {
                                if (string.Compare(cert.Thumbprint, certificate.Thumbprint, true) == 0 && cert.Verify())
                                {
                                    // OK, is already valid
                                    return true;
                                }
                            }
                        }
                    }
                    // Install in trusted root
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        // Read current trust settings rights
                        string settings;
                        // The current rule text is captured first so the finally block can write
                        // it back; ReadToEnd runs before WaitForExit so a full output pipe cannot
                        // block the child.
                        using (var p = Start("/usr/bin/security", "authorizationdb", "read", "com.apple.trust-settings.admin"))
                        {
                            settings = p.StandardOutput.ReadToEnd();
                            p.WaitForExit();
                            if (p.ExitCode != 0)
                            {
                                throw new Exception($"Failed to open /Library/Keychains/System.keychain with exit code {p.ExitCode}");
                            }
                        }
                        // An empty read stops here, before the rule is loosened, because there
                        // would be nothing to restore afterwards.
                        if (string.IsNullOrEmpty(settings))
                        {
                            throw new Exception($"Failed to read system keychain info. Check if /Library/Keychains/System.keychain is locked.");
                        }
                        // temp stays null until a file is created, so the finally block only
                        // deletes a file that was actually made.
                        string? temp = null;
                        try
                        {
                            // Allow trust settings changes
                            using (var p = Start("/usr/bin/security", "authorizationdb", "write", "com.apple.trust-settings.admin", "allow"))
                            {
                                // Once the rule is set to allow, any failure from here on still
                                // reaches the finally block that restores the saved rule.
                                p.WaitForExit();
                                if (p.ExitCode != 0)
                                {
                                    throw new Exception($"Failed to add-trusted-cert to /Library/Keychains/System.keychain with exit code {p.ExitCode}");
                                }
                            }
                            // Write certificate in temporary file
                            temp = Path.GetTempFileName();
                            // The certificate is exported as DER without a private key, because
                            // the tool takes a certificate file path rather than data.
                            File.WriteAllBytes(temp, certificate.Export(X509ContentType.Cert));
                            // The certificate is added to the System keychain with trustRoot as
                            // its trust result, using admin trust settings.
                            using (var p = Start("/usr/bin/security", "add-trusted-cert", "-d", "-r", "trustRoot", "-k", "/Library/Keychains/System.keychain", temp))
                            {
                                p.WaitForExit();
                                if (p.ExitCode != 0)
                                {
                                    throw new Exception($"Failed to add-trusted-cert to /Library/Keychains/System.keychain with exit code {p.ExitCode}");
                                }
                            }
                        }
                        finally
                        {
                            // Restore trust settings rights
                            using (var p = Start("/usr/bin/security", "authorizationdb", "write", "com.apple.trust-settings.admin"))
                            {
                                // The saved settings go in on standard input, which is closed so
                                // the tool sees end of input and can exit; a failed restore is
                                // only logged so it does not hide the result of the add.
                                p.StandardInput.Write(settings);
                                p.StandardInput.Close();
                                p.WaitForExit();
                                if (p.ExitCode != 0)
                                {
                                    LogManager.Write(LogLevel.Warning, $"Failed to import /Library/Keychains/System.keychain with exit code {p.ExitCode}.");
                                }
                            }
                            // The temporary certificate file is removed whether the add succeeded
                            // or threw.
                            if (temp != null)
                            {
                                File.Delete(temp);
                            }
                        }
                        LogManager.Write(LogLevel.Debug, "Added certificate " + certificate.Subject + " to trusted root.");
                        return true;
                    }
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        // Determine how to add certificate
                        if (File.Exists("/usr/sbin/update-ca-certificates") && Directory.Exists("/usr/local/share/ca-certificates/"))
                        {
                            // Ubuntu style
                            string file = "/usr/local/share/ca-certificates/" + Guid.NewGuid().ToString() + ".crt";
                            try
                            {
                                var cert = new System.Text.StringBuilder();
                                cert.AppendLine("-----BEGIN CERTIFICATE-----");
                                // InsertLineBreaks wraps the Base64 text every 76 characters with
                                // CRLF, and ReplaceLineEndings turns those into the platform
                                // newline. Example: a 1000-byte certificate gives 1336 characters,
                                // which makes 17 full lines and one line of 44.
                                cert.AppendLine(Convert.ToBase64String(certificate.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks).ReplaceLineEndings());
                                cert.AppendLine("-----END CERTIFICATE-----");
                                File.WriteAllText(file, cert.ToString());
                                using (var p = Start("/usr/sbin/update-ca-certificates", "--fresh"))
                                {
                                    p.WaitForExit();
                                    if (p.ExitCode != 0)
                                    {
                                        // A non-zero exit is turned into an exception so the outer
                                        // catch logs it and returns false.
                                        throw new Exception($"Failed to update-ca-certificates with exit code {p.ExitCode}");
                                    }
                                }
                                LogManager.Write(LogLevel.Debug, "Added certificate " + certificate.Subject + " to trusted root.");
                                return true;
                            }
                            finally
                            {
                                if (File.Exists(file))
                                {
                                    File.Delete(file);
                                }
                            }
                        }
                        else if (File.Exists("/usr/bin/update-ca-trust") && Directory.Exists("/etc/pki/ca-trust"))
                        {
                            // RHEL style
                            string file = "/usr/share/pki/ca-trust-source/anchors/" + Guid.NewGuid().ToString() + ".crt";
                            try
                            {
                                var cert = new System.Text.StringBuilder();
                                cert.AppendLine("-----BEGIN CERTIFICATE-----");
                                cert.AppendLine(Convert.ToBase64String(certificate.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks).ReplaceLineEndings());
                                cert.AppendLine("-----END CERTIFICATE-----");
                                File.WriteAllText(file, cert.ToString());
                                using (var p = Start("/usr/bin/update-ca-trust"))
                                {
                                    p.WaitForExit();
                                    if (p.ExitCode != 0)
                                    {
                                        // As above, a non-zero exit from the update tool ends in
                                        // the outer catch and a false return.
                                        throw new Exception($"Failed to update-ca-trust with exit code {p.ExitCode}");
                                    }
                                }
                                LogManager.Write(LogLevel.Debug, "Added certificate " + certificate.Subject + " to trusted root.");
                                return true;
                            }
                            finally
                            {
                                if (File.Exists(file))
                                {
                                    File.Delete(file);
                                }
                            }
                        }
                        else
                        {
                            // Failed, unknown Linux
                            LogManager.Write(LogLevel.Error, "Failed to add certificate " + certificate.Subject + " to trusted root.", new PlatformNotSupportedException());
                            // An unrecognized Linux layout is logged with a
                            // PlatformNotSupportedException attached and reported as false without
                            // throwing.
                            return false;
                        }
                    }
                    else
                    {
                        // On other platforms the Root store is opened for writing, and a
                        // thumbprint match alone, without Verify, counts as already installed.
                        using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                        {
                            store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadWrite);
                            foreach (var cert in store.Certificates)
                            {
                                if (string.Compare(cert.Thumbprint, certificate.Thumbprint, true) == 0)
                                {
                                    // Already exists in store
                                    return true;
                                }
                            }
                            // X509Store.Add writes the certificate into the machine Root store at
                            // once; no flush is needed.
                            store.Add(certificate);
                            LogManager.Write(LogLevel.Debug, "Added certificate " + certificate.Subject + " to trusted root.");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from every branch, including the ones raised for tool exit codes, end
                // here, so the method only signals failure through false.
                LogManager.Write(LogLevel.Error, "Failed to add certificate " + certificate.Subject + " to trusted root.", ex);
                return false;
            }
        }
    }
}
