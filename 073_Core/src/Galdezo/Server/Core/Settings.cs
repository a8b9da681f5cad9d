/*
 * Holds the build's version numbers and a channel label, and keeps the local machine's certificate
 * store and hostname certificate bindings matched to the certificates configured on zones in the
 * database. VersionInfo's static constructor derives ChannelLabel from Channel, and FormatVersion
 * joins the numbers and that label into one string. Certificates.Synchronize first builds the
 * wanted state from the zones: certificates keyed by thumbprint and bindings keyed by virtual
 * host. It then removes and adds store certificates until they match, and finally deletes,
 * replaces or creates bindings, all under one lock.
 */
using System;

internal static class VersionInfo
{
    internal static int MajorVersion = 3;
    internal static int MinorVersion = 9;
    internal static int BuildNumber = 2923;
    internal static int Revision = 5397;
    internal static string Channel = Text.DecodeString("PZIFDFwaHDRsNjFCNxxQSFxAVQMP", 62752);
    internal static string ChannelLabel;

    static VersionInfo()
    {
        ChannelLabel = Text.DecodeString("PZIFDFwaFHINIxQRXiUYUFhAHAs1", 57451);
        if (string.IsNullOrWhiteSpace(Channel) || Channel.Equals(Text.DecodeString("CZYKCw==", 57781), StringComparison.OrdinalIgnoreCase) || Channel.Equals(Text.DecodeString("CZYKC1g=", 59835), StringComparison.OrdinalIgnoreCase) || Channel.StartsWith(Text.DecodeString("CZYKNBZaFBk=", 57651), StringComparison.OrdinalIgnoreCase))
            ChannelLabel = Text.DecodeString("PZIFDFwaFHINIxQRXiUYUFhAHAs1", 57451);
        else
            ChannelLabel = Channel;
    }

    /// <summary>
    /// The four numbers are joined with the same separator, so 3, 9, 2923 and 5397 give four parts
    /// in that order. The label is added between two fixed strings only when it differs from one
    /// value, compared ordinally and case-sensitively.
    /// </summary>
    internal static string FormatVersion()
    {
        return MajorVersion.ToString() + Text.DecodeString("Xg==", 58776) + MinorVersion.ToString() + Text.DecodeString("Xg==", 58776) + BuildNumber.ToString() + Text.DecodeString("Xg==", 58776) + Revision.ToString() + (!ChannelLabel.Equals(Text.DecodeString("UVBQU1oc", 57904)) ? Text.DecodeString("cSEWDE0iWgEKCAgqSxIwUhR8GCNF", 59319) + ChannelLabel + Text.DecodeString("IzYtGFgmEwZ6", 59058) : "");
    }
}

namespace Galdezo.Server.Core
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;
    using Galdezo.Logger;
    using Galdezo.Server.BLL;
    using Galdezo.WebServer;

    public static class Certificates
    {
        /// <summary>
        /// Serializes Synchronize calls within this process, so two runs cannot interleave their
        /// store and binding changes.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// The same store name is used to open the X509 store and to build each binding, so every
        /// binding points at the store that the certificates are added to.
        /// </summary>
        private static readonly string StoreName = Text.DecodeString("HzYYWQ==", 59506);

        public static void Synchronize()
        {
            lock (SyncRoot)
            {
                Dictionary<string, Certificate> certificates = new Dictionary<string, Certificate>();
                Dictionary<string, CertificateBindingName> bindings = new Dictionary<string, CertificateBindingName>();
                using (new EnvironmentScope(EnvironmentContext.System))
                {
                    using (new Galdezo.DAL.CacheScope(Cache.CacheBehavior.Valid, Cache.CacheAccess.ReadWrite, Galdezo.DAL.QueryOptions.None))
                    {
                        foreach (Zone zone in Database.System.Zones.List(EnvironmentContext.System, Cache.CacheBehavior.Bypass, Cache.CacheAccess.Default))
                        {
                            Certificate certificate = zone.Certificate;
                            // A zone without a certificate, or whose certificate has no private
                            // key, contributes neither a certificate nor a binding, so any
                            // existing binding for its host is deleted below.
                            if (certificate != null && certificate.HasPrivateKey)
                            {
                                // A zone's own certificate always overwrites its entry, while
                                // chain certificates are only added when absent.
                                certificates[certificate.Thumbprint] = certificate;
                                foreach (Certificate chainCertificate in certificate.GetChain())
                                {
                                    if (!certificates.ContainsKey(chainCertificate.Thumbprint))
                                        certificates[chainCertificate.Thumbprint] = chainCertificate;
                                }
                                // The port is fixed at 443. If two zones share a virtual host, the
                                // later zone in the list decides the binding.
                                bindings[zone.VirtualHost] = new CertificateBindingName(zone.VirtualHost, 443, certificate.Thumbprint, StoreName);
                            }
                        }
                    }
                }
                using (X509Store store = new X509Store(StoreName, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    Dictionary<string, X509Certificate2> installed = new Dictionary<string, X509Certificate2>();
                    // Removal below walks this dictionary rather than store.Certificates. A
                    // duplicate thumbprint keeps the last certificate seen.
                    foreach (X509Certificate2 installedCertificate in store.Certificates)
                        installed[installedCertificate.Thumbprint] = installedCertificate;
                    foreach (KeyValuePair<string, X509Certificate2> installedEntry in installed)
                    {
                        // Any certificate in this store whose thumbprint is not wanted is removed,
                        // whatever put it there. Lookup uses the dictionary's default,
                        // case-sensitive comparer.
                        if (!certificates.ContainsKey(installedEntry.Key))
                        {
                            LogManager.Write(LogLevel.Info, Text.DecodeString("CS8AWR0QSRwZMyUdSS8aUlcUAg==", 59585), installedEntry.Key);
                            store.Remove(installedEntry.Value);
                        }
                    }
                    foreach (KeyValuePair<string, Certificate> certificateEntry in certificates)
                    {
                        if (!installed.ContainsKey(certificateEntry.Key))
                        {
                            LogManager.Write(LogLevel.Info, Text.DecodeString("Ci8aXFUTAVwKFyIXFS8EUlcUAg==", 59777), certificateEntry.Key);
                            // The store receives the X509 object carried by the zone's
                            // Certificate.
                            store.Add(certificateEntry.Value.X509);
                        }
                    }
                }
                {
                    Dictionary<string, CertificateBindingName> existingBindings = new Dictionary<string, CertificateBindingName>();
                    // Existing bindings are keyed by hostname, and the last one listed for a
                    // hostname wins.
                    foreach (CertificateBindingName existingBinding in CertificateBindings.List(CertificateBindingsQueryFlags.Hostname))
                        existingBindings[existingBinding.Hostname] = existingBinding;
                    foreach (KeyValuePair<string, CertificateBindingName> existingEntry in existingBindings)
                    {
                        CertificateBindingName wantedBinding;
                        // Unwanted hosts are deleted. Wanted hosts are re-set only when the
                        // thumbprints differ ignoring case, so AB12 and ab12 count as equal and
                        // are left alone. Port and store name are not compared.
                        if (!bindings.TryGetValue(existingEntry.Key, out wantedBinding))
                        {
                            LogManager.Write(LogLevel.Info, Text.DecodeString("Hi8bQQwQXBQaGS4KSS8aUlcUAjdIRBY=", 63047), existingEntry.Value.Hostname, existingEntry.Value.Thumbprint);
                            CertificateBindings.Delete(existingEntry.Value);
                        }
                        else if (!wantedBinding.Thumbprint.Equals(existingEntry.Value.Thumbprint, StringComparison.OrdinalIgnoreCase))
                        {
                            LogManager.Write(LogLevel.Info, Text.DecodeString("Hi8bQQwQXBQaGS4KXi8EXxMHUQVFFxo=", 60501), wantedBinding.Hostname, wantedBinding.Thumbprint);
                            CertificateBindings.Set(wantedBinding);
                        }
                    }
                    // Hosts that are wanted but have no existing binding get a new one through
                    // Set.
                    foreach (KeyValuePair<string, CertificateBindingName> bindingEntry in bindings)
                    {
                        if (!existingBindings.ContainsKey(bindingEntry.Key))
                        {
                            LogManager.Write(LogLevel.Info, Text.DecodeString("Hi8bQQwQXBQaGS4KXi8aXFUTAVwKFyI=", 60237), bindingEntry.Value.Hostname, bindingEntry.Value.Thumbprint);
                            CertificateBindings.Set(bindingEntry.Value);
                        }
                    }
                }
            }
        }
    }
}
