using System;
using System.Security.Cryptography;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// The secret of a system or zone from which its tokens are signed and encrypted. The key is the
	/// SHA-256 of the secret, 32 bytes, which fits HS256, A128KW/A256KW and direct encryption alike.
	/// </summary>
	internal abstract class TokenKeys
	{
		internal byte[] Secret { get; }

		protected TokenKeys(byte[] secret)
		{
			if (secret == null || secret.Length == 0)
			{
				secret = new byte[32];
				RandomNumberGenerator.Fill(secret);
			}
			Secret = secret;
		}

		internal byte[] PublicKeySigning()
		{
			return SHA256.HashData(Secret);
		}
	}

	/// <summary>
	/// The keys of a zone; a zone without a stored secret gets a new random one.
	/// </summary>
	internal sealed class Keychain : TokenKeys
	{
		internal Keychain(byte[] secret = null) : base(secret)
		{
		}

		internal byte[] GetKey()
		{
			return PublicKeySigning();
		}
	}

	/// <summary>
	/// The keys of the system, from its stored secret.
	/// </summary>
	internal sealed class ProtectionClient : TokenKeys
	{
		internal ProtectionClient(byte[] secret) : base(secret)
		{
		}
	}
}
