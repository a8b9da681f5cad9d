using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using static NativeMethods;

namespace Galdezo.WebServer
{
	/// <summary>
	///   Contains classes, methods and utilities around SSL/certificate bindings.
	/// </summary>
	/// <remarks>
	///   Before using <see cref="CertificateBindings" />, <see cref="ApplicationID" /> must be set to an unique,
	///   reasonably globally identifying GUID. One can be generated on Windows by:
	///   <list type="bullet">
	///     <item>
	///       <description>
	///         Using "Create GUID" via the "Tools" menu in Visual Studio. This may
	///         not be formatted as a valid .NET GUID (missing dashes at the end).
	///       </description>
	///     </item>
	///     <item>
	///       <description>Using the program option in Windows Powershell: [Guid]::NewGuid()</description>
	///     </item>
	///   </list>
	/// </remarks>
	public static class CertificateBindings
	{
		/// <summary>
		///   ApplicationID as defined in the binary that loaded the assembly.
		/// </summary>
		public static Guid ApplicationID { get; set; }

		/// <summary>
		///   Converts a binary Certificate to an ASCII-formatted thumbprint.
		/// </summary>
		/// <param name="hash">Bytes to format.</param>
		/// <returns>Readable thumbprint.</returns>
		private static string ToThumbprint(byte[] hash)
		{
			return BitConverter.ToString(hash).Replace("-", "");
		}

		/// <summary>
		///   Converts an ASCII-formatted thumbprint to binary format.
		/// </summary>
		/// <param name="hash">Thumbprint to convert.</param>
		/// <returns>Certificate bytes.</returns>
		private static byte[] FromThumbprint(string hash)
		{
			// Certificates are stored hexified by two characters.
			var arr = new byte[hash.Length / 2];

			for (var i = 0; i < arr.Length; i++)
				arr[i] = Convert.ToByte(hash.Substring(i * 2, 2), 16);

			return arr;
		}

		/// <summary>
		///   Loads the ApplicationID of our app from the entrypoint assembly.
		/// </summary>
		static CertificateBindings()
		{
			try
			{
				var asm = Assembly.GetEntryAssembly();
				var attr = asm.GetCustomAttributes(typeof(GuidAttribute), true);
				foreach (var att in attr)
					ApplicationID = Guid.Parse(((GuidAttribute)att).Value);
			}
			catch
			{
				// Ignore (guid may be unset!)
			}
		}

		/// <summary>
		///   Gets a certificate thumbprint from the certificate friendlyName.
		/// </summary>
		/// <param name="certName">The readable "Friendly Name" of a certificate.</param>
		/// <returns>A readable thumbprint.</returns>
		public static string GetThumbprint(string certName)
		{
			using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
			{
				store.Open(OpenFlags.ReadOnly);
				foreach (var cert in store.Certificates)
					if (string.Equals(cert.FriendlyName, certName, StringComparison.OrdinalIgnoreCase))
						return ToThumbprint(cert.GetCertHash());
			}

			return null;
		}

		/// <summary>
		///   Adds a certificate binding to a URL.
		/// </summary>
		/// <param name="binding">Binding to add.</param>
		public static void Add(CertificateBinding binding)
		{
			Binding(binding, false);
		}

		/// <summary>
		///   Sets a certificate binding to a URL.
		/// </summary>
		/// <param name="binding">Binding to set.</param>
		public static void Set(CertificateBinding binding)
		{
			Binding(binding, true);
		}

		/// <summary>
		///   Changes the binding for a binding.
		/// </summary>
		/// <param name="binding">Binding to set.</param>
		/// <param name="update">When <c>false</c> will add.</param>
		private static void Binding(CertificateBinding binding, bool update)
		{
			// Open HTTP API to configure certificates!
			var r = NativeMethods.HttpInitialize(NativeMethods.HttpApiVersion2, HttpInitializeFlags.Configuration,
				IntPtr.Zero);
			if (r != 0)
				throw new Win32Exception((int)r);

			try
			{
				if (binding is CertificateBindingIP ip)
				{
					var addr = new Sockaddr(ip.Address, ip.Port);
					var cert = FromThumbprint(ip.Thumbprint);
					var pin = GCHandle.Alloc(cert, GCHandleType.Pinned);
					var conf = new HttpServiceConfigSslSet
					{
						KeyDescriptor = new HttpServiceConfigSslKey
						{
							SockaddrPtr = addr.Addr
						},
						ParamDesc = new HttpServiceConfigSslParam
						{
							Store = ip.Store,
							DefaultFlags = 0,
							DefaultCertCheckMode = 0,
							DefaultRevocationFreshnessTime = 0,
							DefaultRevocationUrlRetrievalTimeout = 0,
							DefaultSslCtlIdentifier = null,
							DefaultSslCtlStoreName = null,
							CertHashLength = cert.Length,
							CertHashPtr = pin.AddrOfPinnedObject(),
							AppId = ApplicationID
						}
					};

					// Construct parameter structure.
					var confPtr = IntPtr.Zero;
					try
					{
						confPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSslSet)));
						Marshal.StructureToPtr(conf, confPtr, false);

						// Call it once.
						r = NativeMethods.HttpSetServiceConfiguration(IntPtr.Zero,
							HttpServiceConfigId.SslCertInfo,
							confPtr, Marshal.SizeOf(conf), IntPtr.Zero);
						if (r == 183 && update)
						{
							r = NativeMethods.HttpDeleteServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.SslCertInfo,
								confPtr, Marshal.SizeOf(conf), IntPtr.Zero);
							if (r != 0)
								throw new Win32Exception((int)r);

							r = NativeMethods.HttpSetServiceConfiguration(IntPtr.Zero,
								HttpServiceConfigId.SslCertInfo,
								confPtr, Marshal.SizeOf(conf), IntPtr.Zero);
							if (r != 0)
								throw new Win32Exception((int)r);
						}
						else if (r != 0)
						{
							throw new Win32Exception((int)r);
						}
					}
					finally
					{
						if (confPtr != IntPtr.Zero)
							Marshal.FreeCoTaskMem(confPtr);
						pin.Free();
					}
				}
				else if (binding is CertificateBindingName name)
				{
					var cert = FromThumbprint(name.Thumbprint);
					var pin = GCHandle.Alloc(cert, GCHandleType.Pinned);
					var conf = new HttpServiceConfigSslSniSet
					{
						KeyDesc = new HttpServiceConfigSslSniKey
						{
							Host = name.Hostname,
							IpPort = new SockaddrStorage(name.Port)
						},
						ParamDesc = new HttpServiceConfigSslParam
						{
							Store = name.Store,
							CertHashLength = cert.Length,
							CertHashPtr = pin.AddrOfPinnedObject(),
							DefaultFlags = 0,
							DefaultCertCheckMode = 0,
							DefaultRevocationFreshnessTime = 0,
							DefaultRevocationUrlRetrievalTimeout = 0,
							DefaultSslCtlIdentifier = null,
							DefaultSslCtlStoreName = null,
							AppId = ApplicationID
						}
					};

					// Construct parameter structure.
					var confPtr = IntPtr.Zero;
					try
					{
						confPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSslSniSet)));
						Marshal.StructureToPtr(conf, confPtr, false);

						// Call it once.
						r = NativeMethods.HttpSetServiceConfiguration(IntPtr.Zero,
							HttpServiceConfigId.SslSniCertInfo,
							confPtr, Marshal.SizeOf(conf), IntPtr.Zero);
						if (r == 183 && update)
						{
							r = NativeMethods.HttpDeleteServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.SslSniCertInfo,
								confPtr, Marshal.SizeOf(conf), IntPtr.Zero);
							if (r != 0)
								throw new Win32Exception((int)r);

							r = NativeMethods.HttpSetServiceConfiguration(IntPtr.Zero,
								HttpServiceConfigId.SslSniCertInfo,
								confPtr, Marshal.SizeOf(conf), IntPtr.Zero);
							if (r != 0)
								throw new Win32Exception((int)r);
						}
						else if (r != 0)
						{
							throw new Win32Exception((int)r);
						}
					}
					finally
					{
						if (confPtr != IntPtr.Zero)
							Marshal.FreeCoTaskMem(confPtr);
						pin.Free();
					}
				}
			}
			finally
			{
				// Close HTTP API
				// (ignoring errors)
				NativeMethods.HttpTerminate(HttpInitializeFlags.Configuration, IntPtr.Zero);
			}
		}

		/// <summary>
		///   Removes a certificate binding from a URL.
		/// </summary>
		/// <param name="binding">Binding to remove.</param>
		public static void Delete(CertificateBinding binding)
		{
			// Open HTTP API to configure certificates!
			var r = NativeMethods.HttpInitialize(NativeMethods.HttpApiVersion2, HttpInitializeFlags.Configuration,
				IntPtr.Zero);
			if (r != 0)
				throw new Win32Exception((int)r);

			try
			{
				if (binding is CertificateBindingIP ip)
				{
					var addr = new Sockaddr(ip.Address, ip.Port);
					var conf = new HttpServiceConfigSslSet
					{
						KeyDescriptor = new HttpServiceConfigSslKey
						{
							SockaddrPtr = addr.Addr
						}
					};

					// Construct parameter structure.
					var confPtr = IntPtr.Zero;
					try
					{
						confPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSslSet)));
						Marshal.StructureToPtr(conf, confPtr, false);
						r = NativeMethods.HttpDeleteServiceConfiguration(IntPtr.Zero,
							HttpServiceConfigId.SslCertInfo,
							confPtr, Marshal.SizeOf(conf), IntPtr.Zero);
						if (r != 0)
							throw new Win32Exception((int)r);
					}
					finally
					{
						if (confPtr != IntPtr.Zero)
							Marshal.FreeCoTaskMem(confPtr);
					}
				}
				else if (binding is CertificateBindingName name)
				{
					var conf = new HttpServiceConfigSslSniSet
					{
						KeyDesc = new HttpServiceConfigSslSniKey
						{
							Host = name.Hostname,
							IpPort = new SockaddrStorage(name.Port)
						}
					};

					// Construct parameter structure.
					var confPtr = IntPtr.Zero;
					try
					{
						confPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSslSniSet)));
						Marshal.StructureToPtr(conf, confPtr, false);
						r = NativeMethods.HttpDeleteServiceConfiguration(IntPtr.Zero,
							HttpServiceConfigId.SslSniCertInfo,
							confPtr, Marshal.SizeOf(conf), IntPtr.Zero);
						if (r != 0)
							throw new Win32Exception((int)r);
					}
					finally
					{
						if (confPtr != IntPtr.Zero)
							Marshal.FreeCoTaskMem(confPtr);
					}
				}
			}
			finally
			{
				// Close HTTP API
				// (ignoring errors)
				NativeMethods.HttpTerminate(HttpInitializeFlags.Configuration, IntPtr.Zero);
			}
		}
		

		/// <summary>
		///   Lists all bindings made by this program.
		/// </summary>
		/// <param name="flags">Which kinds of bindings to list.</param>
		/// <returns>Collection of bindings.</returns>
		public static IEnumerable<CertificateBinding> List(CertificateBindingsQueryFlags flags = CertificateBindingsQueryFlags.All)
		{
			var tokenSize = 0;
			var token = IntPtr.Zero;

			// Open HTTP API to configure certificates!
			var r = NativeMethods.HttpInitialize(NativeMethods.HttpApiVersion2, HttpInitializeFlags.Configuration,
				IntPtr.Zero);
			if (r != 0)
				throw new Win32Exception((int)r);

			try
			{
				if (flags.HasFlag(CertificateBindingsQueryFlags.IP))
				{
					var config = new HttpServiceConfigSslQuery
					{
						QueryDesc = HttpServiceConfigQueryType.Next
					};

					var queryPtr = IntPtr.Zero;
					try
					{
						// Construct enumeration descriptor.
						queryPtr =
							Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSslQuery)));
						Marshal.StructureToPtr(config, queryPtr, false);
						while (true)
						{
							int bufferLength;
							r = NativeMethods.HttpQueryServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.SslCertInfo,
								queryPtr, Marshal.SizeOf(config), token, tokenSize, out bufferLength, IntPtr.Zero);
							if (r == 122 || r == 234)
							{
								// Buffer too small, grow it and retry.
								if (token != IntPtr.Zero)
									Marshal.FreeCoTaskMem(token);
								token = Marshal.AllocCoTaskMem(bufferLength);
								tokenSize = bufferLength;
							}
							else if (r != 0)
							{
								if (r != 259) // No more entries
									throw new Win32Exception((int)r);
								break;
							}
							else
							{
								config.Index++;
								Marshal.StructureToPtr(config, queryPtr, false);

								var next = (HttpServiceConfigSslSet)Marshal.PtrToStructure(token, typeof(HttpServiceConfigSslSet));
								if (next.ParamDesc.AppId != ApplicationID) continue;

								var pinData = new byte[next.ParamDesc.CertHashLength];
								Marshal.Copy(next.ParamDesc.CertHashPtr, pinData, 0, pinData.Length);
								yield return new CertificateBindingIP(Sockaddr.ToIPEndPoint(next.KeyDescriptor.SockaddrPtr),
									ToThumbprint(pinData),
									next.ParamDesc.Store);
							}
						}
					}
					finally
					{
						if (queryPtr != IntPtr.Zero)
							Marshal.FreeCoTaskMem(queryPtr);
					}
				}

				if (flags.HasFlag(CertificateBindingsQueryFlags.Hostname))
				{
					var config = new HttpServiceConfigSslSniQuery
					{
						QueryDesc = HttpServiceConfigQueryType.Next
					};

					var queryPtr = IntPtr.Zero;
					try
					{
						// Construct enumeration descriptor.
						queryPtr =
							Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSslSniQuery)));
						Marshal.StructureToPtr(config, queryPtr, false);
						while (true)
						{
							int bufferLength;
							r = NativeMethods.HttpQueryServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.SslSniCertInfo,
								queryPtr, Marshal.SizeOf(config), token, tokenSize, out bufferLength, IntPtr.Zero);
							if (r == 122 || r == 234)
							{
								// Buffer too small, grow it and retry.
								if (token != IntPtr.Zero)
									Marshal.FreeCoTaskMem(token);
								token = Marshal.AllocCoTaskMem(bufferLength);
								tokenSize = bufferLength;
							}
							else if (r != 0)
							{
								if (r != 259) // No more entries
									throw new Win32Exception((int)r);
								break;
							}
							else
							{
								config.Index++;
								Marshal.StructureToPtr(config, queryPtr, false);

								var next = (HttpServiceConfigSslSniSet)Marshal.PtrToStructure(token, typeof(HttpServiceConfigSslSniSet));
								if (next.ParamDesc.AppId != ApplicationID) continue;

								var pinData = new byte[next.ParamDesc.CertHashLength];
								Marshal.Copy(next.ParamDesc.CertHashPtr, pinData, 0, pinData.Length);
								yield return new CertificateBindingName(next.KeyDesc.Host,
									next.KeyDesc.IpPort.Port, ToThumbprint(pinData), next.ParamDesc.Store);
							}
						}
					}
					finally
					{
						if (queryPtr != IntPtr.Zero)
							Marshal.FreeCoTaskMem(queryPtr);
					}
				}
			}
			finally
			{
				if (token != IntPtr.Zero)
					Marshal.FreeCoTaskMem(token);

				// Close HTTP API
				// (ignoring errors)
				NativeMethods.HttpTerminate(HttpInitializeFlags.Configuration, IntPtr.Zero);
			}
		}
	}
}
