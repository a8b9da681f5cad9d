using System;
using System.Security.Cryptography;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// The key pair a zone proves itself with to the licence service: the public key goes out with a licence
	/// request, challenges are signed with the private key. The key is kept in the zone's settings.
	/// </summary>
	internal sealed class ZoneKeyPair
	{
		private readonly RSA rsa;

		internal ZoneKeyPair(byte[] privateKey)
		{
			rsa = RSA.Create();
			rsa.ImportPkcs8PrivateKey(privateKey, out _);
		}

		internal static byte[] NewPrivateKey()
		{
			using (var rsa = RSA.Create(2048))
				return rsa.ExportPkcs8PrivateKey();
		}

		internal byte[] PublicKey => rsa.ExportSubjectPublicKeyInfo();

		internal byte[] Sign(byte[] data)
		{
			return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}
	}
}
