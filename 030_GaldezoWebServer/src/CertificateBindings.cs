/*
 * Manages HTTP.sys TLS certificate bindings through the native HTTP Server API. It adds, replaces,
 * deletes and lists bindings keyed either by IP endpoint or by hostname and port, and it looks up
 * a certificate's hash by friendly name in the local machine's personal store. Every binding
 * operation places its native calls between HttpInitialize and HttpTerminate, marshals a
 * configuration struct into unmanaged memory that it frees afterwards, and turns a nonzero status
 * into a Win32Exception. Thumbprints are hex strings in the managed binding objects and byte
 * arrays in native memory, converted by the two private helpers. ApplicationID, read from the
 * entry assembly, is stamped on every binding written and filters what List returns.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Galdezo.WebServer {
    public static class CertificateBindings {
        /// <summary>
        /// Written as the AppId of each binding that Add or Set creates, and compared against each
        /// record's AppId in List, so only bindings carrying this value come back. The static
        /// constructor runs before the first access to any static member, so a value a caller
        /// assigns here replaces the one read from the assembly.
        /// </summary>
        public static Guid ApplicationID { get; set; }

        /// <summary>
        /// Renders the hash bytes as uppercase hex with the separators removed. For example, {0xAB,
        /// 0x01} becomes "AB-01" and then "AB01", which is the form List puts into the bindings it
        /// returns.
        /// </summary>
        private static string ThumbprintToString(byte[] thumbprint) {
            return BitConverter.ToString(thumbprint).Replace("-", "");
        }

        /// <summary>
        /// Reverses ThumbprintToString by turning each pair of hex characters into one byte, so
        /// "AB01" gives {0xAB, 0x01}. Letter case does not matter to Convert.ToByte. An odd
        /// trailing character is ignored because the length is halved by integer division, a
        /// non-hex pair throws FormatException, and a null string throws NullReferenceException.
        /// </summary>
        private static byte[] StringToThumbprint(string thumbprint) {
            var bytes = new byte[thumbprint.Length / 2];

            for (var i = 0; i < bytes.Length; i++) {
                bytes[i] = Convert.ToByte(thumbprint.Substring(i * 2, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// Reads the entry assembly's GuidAttribute into ApplicationID; with several attributes,
        /// the last one parsed wins. Any exception, such as having no entry assembly or an
        /// unparsable value, is swallowed and leaves ApplicationID unchanged.
        /// </summary>
        static CertificateBindings() {
            try {
                object[] attributes = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(GuidAttribute), true);

                foreach (object attribute in attributes) {
                    ApplicationID = Guid.Parse(((GuidAttribute)attribute).Value);
                }
            } catch { }
        }

        /// <summary>
        /// Scans the local machine's personal (My) store for the first certificate whose friendly
        /// name matches certName, ignoring case. It returns that certificate's hash in the hex form
        /// StringToThumbprint accepts, or null when nothing matches. The using block closes the
        /// read-only store even on the early return.
        /// </summary>
        public static string GetThumbprint(string certName) {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine)) {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 cert in store.Certificates) {
                    if ((string.Equals(cert.FriendlyName, certName, StringComparison.OrdinalIgnoreCase))) {
                        return ThumbprintToString(cert.GetCertHash());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Add fails with a Win32Exception when an entry with the same key already exists, while
        /// Set replaces it by deleting the existing entry and writing the new one.
        /// </summary>
        public static void Add(CertificateBinding binding) => Set(binding, false);
        public static void Set(CertificateBinding binding) => Set(binding, true);

        private static void Set(CertificateBinding binding, bool overwrite) {
            // Initialization is checked before the try block, so HttpTerminate in the finally runs
            // only after a successful HttpInitialize.
            uint result = HttpInterop.HttpInitialize(HttpInterop.HTTPAPI_VERSION, HttpInterop.HTTP_INITIALIZE.SSL, IntPtr.Zero);
            if (result != 0) {
                throw new System.ComponentModel.Win32Exception((int)result);
            }
            try {
                // A binding of any other derived type falls through both branches, and the method
                // returns without changing anything.
                if (binding is CertificateBindingIP BindingIP) {
                    // The native socket address built here supplies the pointer that serves as
                    // this entry's key.
                    HttpInterop.SOCKADDR_STORAGE sa = new HttpInterop.SOCKADDR_STORAGE(BindingIP.Address, BindingIP.Port);

                    byte[] thumbprint = StringToThumbprint(BindingIP.Thumbprint);
                    // The hash array is pinned so that the address passed through pSslHash stays
                    // valid while the struct is marshalled and the native call reads it. The
                    // handle is freed in the finally below, after the call.
                    GCHandle pinned = GCHandle.Alloc(thumbprint, GCHandleType.Pinned);

                    HttpInterop.HTTP_SERVICE_CONFIG_SSL config = new HttpInterop.HTTP_SERVICE_CONFIG_SSL {
                        KeyDesc = new HttpInterop.HTTP_SERVICE_CONFIG_SSL_KEY {
                            pIpPort = sa.pSockAddr
                        },
                        ConfigToken = new HttpInterop.HTTP_SERVICE_CONFIG_SSL_PARAM {
                            AppId = ApplicationID,
                            pSslHash = pinned.AddrOfPinnedObject(),
                            SslHashLength = thumbprint.Length,
                            pSslCertStoreName = BindingIP.Store
                        }
                    };

                    IntPtr ConfigPtr = IntPtr.Zero;
                    try {
                        // The struct goes into a freshly allocated block, so fDeleteOld is false
                        // because that block holds nothing to release yet.
                        ConfigPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpInterop.HTTP_SERVICE_CONFIG_SSL)));
                        Marshal.StructureToPtr(config, ConfigPtr, false);

                        result = HttpInterop.HttpSetServiceConfiguration(IntPtr.Zero, HttpInterop.HTTP_SERVICE_CONFIG_ID.SSLCert, ConfigPtr, Marshal.SizeOf(config), IntPtr.Zero);
                        // Only an existing entry combined with overwrite takes the replace path;
                        // under Add, the same status falls to the else branch and is thrown. The
                        // delete reuses the same marshalled struct, whose key names the entry to
                        // remove.
                        if ((result == HttpInterop.ERROR_ALREADY_EXISTS) && overwrite) {
                            result = HttpInterop.HttpDeleteServiceConfiguration(IntPtr.Zero, HttpInterop.HTTP_SERVICE_CONFIG_ID.SSLCert, ConfigPtr, Marshal.SizeOf(config), IntPtr.Zero);
                            if (result != 0) {
                                throw new System.ComponentModel.Win32Exception((int)result);
                            }
                            result = HttpInterop.HttpSetServiceConfiguration(IntPtr.Zero, HttpInterop.HTTP_SERVICE_CONFIG_ID.SSLCert, ConfigPtr, Marshal.SizeOf(config), IntPtr.Zero);
                            if (result != 0) {
                                throw new System.ComponentModel.Win32Exception((int)result);
                            }
                        } else if (result != 0) {
                            throw new System.ComponentModel.Win32Exception((int)result);
                        }
                    } finally {
                        if (ConfigPtr != IntPtr.Zero) {
                            Marshal.FreeCoTaskMem(ConfigPtr);
                        }
                        // The array is unpinned only here, after the native call has finished
                        // reading the hash through its address.
                        pinned.Free();
                    }
                } else if (binding is CertificateBindingName BindingName) {
                    // The hostname branch follows the IP branch step for step, but it keys the
                    // entry by hostname and port and writes it under the SslSniCertInfo
                    // configuration ID.
                    byte[] thumbprint = StringToThumbprint(BindingName.Thumbprint);
                    GCHandle pinned = GCHandle.Alloc(thumbprint, GCHandleType.Pinned);

                    HttpInterop.HTTP_SERVICE_CONFIG_URLACL_SET config = new HttpInterop.HTTP_SERVICE_CONFIG_URLACL_SET {
                        KeyDesc = new HttpInterop.HTTP_SERVICE_CONFIG_URLACL_KEY {
                            pUrlPrefix = BindingName.Hostname,
                            Param = new HttpInterop.HTTP_SERVICE_CONFIG_URLACL_PARAM(BindingName.Port)
                        },
                        ConfigToken = new HttpInterop.HTTP_SERVICE_CONFIG_SSL_PARAM {
                            AppId = ApplicationID,
                            pSslHash = pinned.AddrOfPinnedObject(),
                            SslHashLength = thumbprint.Length,
                            pSslCertStoreName = BindingName.Store
                        }
                    };

                    IntPtr ConfigPtr = IntPtr.Zero;
                    try {
                        ConfigPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpInterop.HTTP_SERVICE_CONFIG_URLACL_SET)));
                        Marshal.StructureToPtr(config, ConfigPtr, false);

                        result = HttpInterop.HttpSetServiceConfiguration(IntPtr.Zero, HttpInterop.HTTP_SERVICE_CONFIG_ID.SslSniCertInfo, ConfigPtr, Marshal.SizeOf(config), IntPtr.Zero);
                        if ((result == HttpInterop.ERROR_ALREADY_EXISTS) && overwrite) {
                            result = HttpInterop.HttpDeleteServiceConfiguration(IntPtr.Zero, HttpInterop.HTTP_SERVICE_CONFIG_ID.SslSniCertInfo, ConfigPtr, Marshal.SizeOf(config), IntPtr.Zero);
                            if (result != 0) {
                                throw new System.ComponentModel.Win32Exception((int)result);
                            }
                            result = HttpInterop.HttpSetServiceConfiguration(IntPtr.Zero, HttpInterop.HTTP_SERVICE_CONFIG_ID.SslSniCertInfo, ConfigPtr, Marshal.SizeOf(config), IntPtr.Zero);
                            if (result != 0) {
                                throw new System.ComponentModel.Win32Exception((int)result);
                            }
                        } else if (result != 0) {
                            throw new System.ComponentModel.Win32Exception((int)result);
                        }
                    } finally {
                        if (ConfigPtr != IntPtr.Zero) {
                            Marshal.FreeCoTaskMem(ConfigPtr);
                        }
                        pinned.Free();
                    }
                }
            } finally {
                // The terminate status is discarded, so only initialization and configuration
                // failures are reported to the caller.
                _ = HttpInterop.HttpTerminate(HttpInterop.HTTP_INITIALIZE.SSL, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Removes the entry whose key matches. Only the key is filled in, so the binding's
        /// thumbprint and store are never read. A failed delete, including for a key with no entry,
        /// throws a Win32Exception carrying the native status.
        /// </summary>
        public static void Delete(CertificateBinding binding) {
            uint result = HttpInterop.HttpInitialize(HttpInterop.HTTPAPI_VERSION, HttpInterop.HTTP_INITIALIZE.SSL, IntPtr.Zero);
            if (result != 0) {
                throw new System.ComponentModel.Win32Exception((int)result);
            }
            try {
                if (binding is CertificateBindingIP BindingIP) {
                    HttpInterop.SOCKADDR_STORAGE sa = new HttpInterop.SOCKADDR_STORAGE(BindingIP.Address, BindingIP.Port);

                    HttpInterop.HTTP_SERVICE_CONFIG_SSL config = new HttpInterop.HTTP_SERVICE_CONFIG_SSL {
                        KeyDesc = new HttpInterop.HTTP_SERVICE_CONFIG_SSL_KEY {
                            pIpPort = sa.pSockAddr
                        }
                    };

                    IntPtr ConfigPtr = IntPtr.Zero;
                    try {
                        ConfigPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpInterop.HTTP_SERVICE_CONFIG_SSL)));
                        Marshal.StructureToPtr(config, ConfigPtr, false);
                        result = HttpInterop.HttpDeleteServiceConfiguration(IntPtr.Zero, HttpInterop.HTTP_SERVICE_CONFIG_ID.SSLCert, ConfigPtr, Marshal.SizeOf(config), IntPtr.Zero);
                        if (result != 0) {
                            throw new System.ComponentModel.Win32Exception((int)result);
                        }
                    } finally {
                        if (ConfigPtr != IntPtr.Zero) {
                            Marshal.FreeCoTaskMem(ConfigPtr);
                        }
                    }
                } else if (binding is CertificateBindingName BindingName) {
                    HttpInterop.HTTP_SERVICE_CONFIG_URLACL_SET config = new HttpInterop.HTTP_SERVICE_CONFIG_URLACL_SET {
                        KeyDesc = new HttpInterop.HTTP_SERVICE_CONFIG_URLACL_KEY {
                            pUrlPrefix = BindingName.Hostname,
                            Param = new HttpInterop.HTTP_SERVICE_CONFIG_URLACL_PARAM(BindingName.Port)
                        }
                    };

                    IntPtr ConfigPtr = IntPtr.Zero;
                    try {
                        ConfigPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpInterop.HTTP_SERVICE_CONFIG_URLACL_SET)));
                        Marshal.StructureToPtr(config, ConfigPtr, false);
                        result = HttpInterop.HttpDeleteServiceConfiguration(IntPtr.Zero, HttpInterop.HTTP_SERVICE_CONFIG_ID.SslSniCertInfo, ConfigPtr, Marshal.SizeOf(config), IntPtr.Zero);
                        if (result != 0) {
                            throw new System.ComponentModel.Win32Exception((int)result);
                        }
                    } finally {
                        if (ConfigPtr != IntPtr.Zero) {
                            Marshal.FreeCoTaskMem(ConfigPtr);
                        }
                    }
                }
            } finally {
                _ = HttpInterop.HttpTerminate(HttpInterop.HTTP_INITIALIZE.SSL, IntPtr.Zero);
            }
        }

        /// <summary>
        /// As an iterator, this method runs nothing, not even HttpInitialize, until the caller
        /// starts enumerating. The outer finally, which frees the shared buffer and calls
        /// HttpTerminate, runs when enumeration finishes, throws, or the enumerator is disposed, as
        /// foreach does on an early exit. IP bindings come before hostname bindings, and each
        /// section runs only if its flag is set.
        /// </summary>
        public static IEnumerable<CertificateBinding> List(CertificateBindingsQueryFlags flags = CertificateBindingsQueryFlags.All) {
            uint result = HttpInterop.HttpInitialize(HttpInterop.HTTPAPI_VERSION, HttpInterop.HTTP_INITIALIZE.SSL, IntPtr.Zero);
            if (result != 0) {
                throw new System.ComponentModel.Win32Exception((int)result);
            }

            // One output buffer serves both sections and is replaced by one of the requested size
            // whenever the API reports it too small. AllocatedSize tells the API how much of the
            // buffer it may write.
            int AllocatedSize = 0;
            IntPtr Buffer = IntPtr.Zero;

            try {
                if (flags.HasFlag(CertificateBindingsQueryFlags.IP)) {
                    // A Next query walks the entries by index; dwToken starts at its default value
                    // and is raised by one after each record is read.
                    var input = new HttpInterop.HTTP_SERVICE_CONFIG_SSL_QUERY {
                        QueryDesc = HttpInterop.HTTP_SERVICE_CONFIG_QUERY_TYPE.Next
                    };

                    IntPtr inputPtr = IntPtr.Zero;
                    try {
                        inputPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpInterop.HTTP_SERVICE_CONFIG_SSL_QUERY)));
                        Marshal.StructureToPtr(input, inputPtr, false);

                        int actualSize = 0;
                        while (true) {
                            result = HttpInterop.HttpQueryServiceConfiguration(IntPtr.Zero, HttpInterop.HTTP_SERVICE_CONFIG_ID.SSLCert, inputPtr, Marshal.SizeOf(input), Buffer, AllocatedSize, out actualSize, IntPtr.Zero);

                            // When the buffer is too small, the old block is released and a block
                            // of the reported size is allocated. The loop then retries the same
                            // index, because dwToken is raised only on success. On the first pass
                            // Buffer is null with a size of zero, so the first record found
                            // arrives through this branch.
                            if ((result == HttpInterop.ERROR_INSUFFICIENT_BUFFER) || (result == HttpInterop.ERROR_MORE_DATA)) {
                                if (Buffer != IntPtr.Zero) {
                                    Marshal.FreeCoTaskMem(Buffer);
                                }
                                Buffer = Marshal.AllocCoTaskMem(actualSize);
                                AllocatedSize = actualSize;
                            } else if (result == 0) {
                                // The index is raised and copied back into the unmanaged block
                                // before yielding, because the API reads inputPtr, not the managed
                                // struct. The current record in Buffer stays intact until the next
                                // query call.
                                input.dwToken++;
                                Marshal.StructureToPtr(input, inputPtr, false);

                                var cfg = (HttpInterop.HTTP_SERVICE_CONFIG_SSL)Marshal.PtrToStructure(Buffer, typeof(HttpInterop.HTTP_SERVICE_CONFIG_SSL));
                                // Records stamped with a different AppId are skipped without being
                                // yielded.
                                if (cfg.ConfigToken.AppId == ApplicationID) {
                                    byte[] thumbprint = new byte[cfg.ConfigToken.SslHashLength];
                                    // The hash and endpoint are read out of Buffer now, because
                                    // the next query may overwrite or replace that buffer.
                                    Marshal.Copy(cfg.ConfigToken.pSslHash, thumbprint, 0, thumbprint.Length);

                                    IPEndPoint endpoint = HttpInterop.SOCKADDR_STORAGE.ToEndpoint(cfg.KeyDesc.pIpPort);

                                    yield return new CertificateBindingIP(endpoint, ThumbprintToString(thumbprint), cfg.ConfigToken.pSslCertStoreName);
                                }
                            } else {
                                // Any status other than success or a size request ends the walk,
                                // and the check below decides whether it was a normal end.
                                break;
                            }
                        }

                        // Only status 259 ends this section normally; any other status throws a
                        // Win32Exception after the records already yielded.
                        if (result != 259) {
                            throw new System.ComponentModel.Win32Exception((int)result);
                        }
                    } finally {
                        if (inputPtr != IntPtr.Zero) {
                            Marshal.FreeCoTaskMem(inputPtr);
                        }
                    }
                }

                if (flags.HasFlag(CertificateBindingsQueryFlags.Hostname)) {
                    // Hostname entries are walked the same way under the SslSniCertInfo ID,
                    // reusing the buffer the IP section may already have enlarged.
                    var input = new HttpInterop.HTTP_SERVICE_CONFIG_URLACL_QUERY {
                        QueryDesc = HttpInterop.HTTP_SERVICE_CONFIG_QUERY_TYPE.Next
                    };
                    IntPtr inputPtr = IntPtr.Zero;
                    try {
                        inputPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpInterop.HTTP_SERVICE_CONFIG_URLACL_QUERY)));
                        Marshal.StructureToPtr(input, inputPtr, false);

                        int actualSize = 0;
                        while (true) {
                            result = HttpInterop.HttpQueryServiceConfiguration(IntPtr.Zero, HttpInterop.HTTP_SERVICE_CONFIG_ID.SslSniCertInfo, inputPtr, Marshal.SizeOf(input), Buffer, AllocatedSize, out actualSize, IntPtr.Zero);

                            if ((result == HttpInterop.ERROR_INSUFFICIENT_BUFFER) || (result == HttpInterop.ERROR_MORE_DATA)) {
                                if (Buffer != IntPtr.Zero) {
                                    Marshal.FreeCoTaskMem(Buffer);
                                }
                                Buffer = Marshal.AllocCoTaskMem(actualSize);
                                AllocatedSize = actualSize;
                            } else if (result == 0) {
                                input.dwToken++;
                                Marshal.StructureToPtr(input, inputPtr, false);

                                var cfg = (HttpInterop.HTTP_SERVICE_CONFIG_URLACL_SET)Marshal.PtrToStructure(Buffer, typeof(HttpInterop.HTTP_SERVICE_CONFIG_URLACL_SET));
                                if (cfg.ConfigToken.AppId == ApplicationID) {
                                    byte[] thumbprint = new byte[cfg.ConfigToken.SslHashLength];
                                    Marshal.Copy(cfg.ConfigToken.pSslHash, thumbprint, 0, thumbprint.Length);

                                    // The yielded binding pairs the hostname and port from the
                                    // record's key with the copied hash and the store name.
                                    yield return new CertificateBindingName(cfg.KeyDesc.pUrlPrefix, cfg.KeyDesc.Param.Port, ThumbprintToString(thumbprint), cfg.ConfigToken.pSslCertStoreName);
                                }
                            } else {
                                break;
                            }
                        }

                        if (result != 259) {
                            throw new System.ComponentModel.Win32Exception((int)result);
                        }
                    } finally {
                        if (inputPtr != IntPtr.Zero) {
                            Marshal.FreeCoTaskMem(inputPtr);
                        }
                    }
                }
            } finally {
                // This block runs however enumeration ends, so the shared buffer is freed once
                // here rather than in each section.
                if (Buffer != IntPtr.Zero) {
                    Marshal.FreeCoTaskMem(Buffer);
                }
                _ = HttpInterop.HttpTerminate(HttpInterop.HTTP_INITIALIZE.SSL, IntPtr.Zero);
            }
        }
    }
}
