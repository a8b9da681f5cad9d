using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

/// <summary>
///   http.sys configuration declarations (httpapi.dll, Windows only) that CertificateBindings uses.
/// </summary>
internal static class NativeMethods
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct HttpApiVersion
	{
		public ushort Major;
		public ushort Minor;
	}

	internal static readonly HttpApiVersion HttpApiVersion2 = new HttpApiVersion { Major = 2, Minor = 0 };

	[Flags]
	internal enum HttpInitializeFlags : uint
	{
		Server = 1,
		Configuration = 2,
	}

	internal enum HttpServiceConfigId
	{
		IPListenList,
		SslCertInfo,
		UrlAclInfo,
		Timeout,
		Cache,
		SslSniCertInfo,
	}

	internal enum HttpServiceConfigQueryType
	{
		Exact,
		Next,
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct HttpServiceConfigSslKey
	{
		public IntPtr SockaddrPtr;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct HttpServiceConfigSslParam
	{
		public int CertHashLength;
		public IntPtr CertHashPtr;
		public Guid AppId;
		[MarshalAs(UnmanagedType.LPWStr)] public string Store;
		public uint DefaultCertCheckMode;
		public int DefaultRevocationFreshnessTime;
		public int DefaultRevocationUrlRetrievalTimeout;
		[MarshalAs(UnmanagedType.LPWStr)] public string DefaultSslCtlIdentifier;
		[MarshalAs(UnmanagedType.LPWStr)] public string DefaultSslCtlStoreName;
		public uint DefaultFlags;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct HttpServiceConfigSslSet
	{
		public HttpServiceConfigSslKey KeyDescriptor;
		public HttpServiceConfigSslParam ParamDesc;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct HttpServiceConfigSslQuery
	{
		public HttpServiceConfigQueryType QueryDesc;
		public HttpServiceConfigSslKey KeyDesc;
		public uint Index;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct HttpServiceConfigSslSniKey
	{
		public SockaddrStorage IpPort;
		[MarshalAs(UnmanagedType.LPWStr)] public string Host;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct HttpServiceConfigSslSniSet
	{
		public HttpServiceConfigSslSniKey KeyDesc;
		public HttpServiceConfigSslParam ParamDesc;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct HttpServiceConfigSslSniQuery
	{
		public HttpServiceConfigQueryType QueryDesc;
		public HttpServiceConfigSslSniKey KeyDesc;
		public uint Index;
	}

	/// <summary>SOCKADDR_STORAGE holding an IPv4 wildcard address and a port (network byte order).</summary>
	[StructLayout(LayoutKind.Sequential, Size = 128)]
	internal struct SockaddrStorage
	{
		public short Family;
		public ushort NetworkPort;

		public SockaddrStorage(int port)
		{
			Family = (short)AddressFamily.InterNetwork;
			NetworkPort = (ushort)IPAddress.HostToNetworkOrder((short)port);
		}

		public int Port => (ushort)IPAddress.NetworkToHostOrder((short)NetworkPort);
	}

	/// <summary>A socket address in unmanaged memory, as http.sys takes it by pointer.</summary>
	internal sealed class Sockaddr
	{
		public IntPtr Addr { get; }

		public Sockaddr(IPAddress address, int port)
		{
			SocketAddress socketAddress = new IPEndPoint(address, port).Serialize();
			Addr = Marshal.AllocHGlobal(socketAddress.Size);
			for (int i = 0; i < socketAddress.Size; i++)
				Marshal.WriteByte(Addr, i, socketAddress[i]);
		}

		~Sockaddr()
		{
			Marshal.FreeHGlobal(Addr);
		}

		public static IPEndPoint ToIPEndPoint(IntPtr addr)
		{
			var family = (AddressFamily)Marshal.ReadInt16(addr);
			var socketAddress = new SocketAddress(family, family == AddressFamily.InterNetworkV6 ? 28 : 16);
			for (int i = 2; i < socketAddress.Size; i++)
				socketAddress[i] = Marshal.ReadByte(addr, i);
			return (IPEndPoint)new IPEndPoint(IPAddress.Any, 0).Create(socketAddress);
		}
	}

	[DllImport("httpapi.dll")]
	internal static extern uint HttpInitialize(HttpApiVersion version, HttpInitializeFlags flags, IntPtr reserved);

	[DllImport("httpapi.dll")]
	internal static extern uint HttpTerminate(HttpInitializeFlags flags, IntPtr reserved);

	[DllImport("httpapi.dll")]
	internal static extern uint HttpSetServiceConfiguration(IntPtr serviceHandle, HttpServiceConfigId configId, IntPtr configInformation, int configInformationLength, IntPtr overlapped);

	[DllImport("httpapi.dll")]
	internal static extern uint HttpDeleteServiceConfiguration(IntPtr serviceHandle, HttpServiceConfigId configId, IntPtr configInformation, int configInformationLength, IntPtr overlapped);

	[DllImport("httpapi.dll")]
	internal static extern uint HttpQueryServiceConfiguration(IntPtr serviceHandle, HttpServiceConfigId configId, IntPtr input, int inputLength, IntPtr output, int outputLength, out int returnLength, IntPtr overlapped);
}
