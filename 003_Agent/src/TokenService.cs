/*
 * Issues and checks the zone's JSON web tokens. Workspace, refresh and trusted-program tokens are
 * signed with HS256 using a secret made randomly when the service is built, so only this instance
 * can verify them. IsValidToken picks between that secret and keyring keys based on the token's
 * claims and type, and CreateAccessToken reads the type claim, validates, and wraps the token in
 * the matching access token class.
 */
using Galdezo.Agent.BLL;
using Galdezo.Cache;
using Galdezo.Jwt;
using System.Security.Cryptography;

internal sealed class TokenService
{
	private readonly Zone zone;
	/// <summary>
	/// Set only in the constructor, so every token signed by this instance fails verification in
	/// any other instance.
	/// </summary>
	private readonly byte[] ShareSecret;
	private readonly CacheDictionary<string, AsymmetricAlgorithm> Cache = new CacheDictionary<string, AsymmetricAlgorithm>(3600);

	internal TokenService(Zone parent)
	{
		zone = parent;
		byte[] array = new byte[32];
		RandomNumberGenerator.Fill(array);
		// Derives the 32-byte key from 32 random bytes with a fresh GUID as salt and 42 SHA-256
		// rounds.
		ShareSecret = Rfc2898DeriveBytes.Pbkdf2(array, Guid.NewGuid().ToByteArray(), 42, HashAlgorithmName.SHA256, 32);
	}

	/// <summary>
	/// Adds issue time now and expiry now plus expires seconds (default 1800, so 30 minutes), plus
	/// a true flag that sends it down the shared-secret path in IsValidToken.
	/// </summary>
	internal JsonWebToken CreateWorkspaceToken(Workspace workspace, Guid sessionId, int expires = 1800)
	{
		JsonWebSignature jsonWebSignature = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), new JwtClaimsSet
		{
			[StringDecoder.DecodeString("374e771eda114eb2927f9bdef09eec02", 59141)] = workspace.ID,
			[StringDecoder.DecodeString("336022c22f1a42948d712a5355d96245", 60425)] = zone.ID,
			[StringDecoder.DecodeString("ba7476a8fad649b7a58719ac93a5d5f0", 60270)] = sessionId,
			[StringDecoder.DecodeString("f645c9ed7e784d6fa3cbe5dea7122f3b", 62278)] = 0,
			[StringDecoder.DecodeString("6de7d7b64d724516947e04b375280b75", 58212)] = TokenType.Workspace,
			[StringDecoder.DecodeString("607a3ca023634ea3ae165b4bfe4935cf", 63067)] = DateTime.UtcNow,
			[StringDecoder.DecodeString("730224731df241b9996fbd449a21ecbf", 58164)] = DateTime.UtcNow.AddSeconds(expires),
			[StringDecoder.DecodeString("af011665cc0446d99add2e5c42c54f28", 60763)] = true
		});
		jsonWebSignature.Sign(ShareSecret);
		return jsonWebSignature;
	}

	/// <summary>
	/// Carries only one time claim, set to now, and takes no lifetime; the extra ID claim is added
	/// only when refreshTokenId is not null.
	/// </summary>
	public JsonWebToken CreateRefreshToken(Workspace workspace, Guid sessionId, string refreshTokenId = null)
	{
		JwtClaimsSet jwtClaimsSet = new JwtClaimsSet
		{
			[StringDecoder.DecodeString("d66edaf03b55479bb0b4664f20ac02e1", 63152)] = workspace.ID,
			[StringDecoder.DecodeString("ac9cf8bd121e4d5587a53c8809683a2b", 59467)] = zone.ID,
			[StringDecoder.DecodeString("f77c42babefc4293aa825687102937d1", 63638)] = sessionId,
			[StringDecoder.DecodeString("2ad611d3d84e4412ba10f996c4f1de41", 61536)] = TokenType.Refresh,
			[StringDecoder.DecodeString("7a3e9ecd6ddb4149b33cf54bc01272ec", 61125)] = 0,
			[StringDecoder.DecodeString("99f5853566ad44a096474016eb6b3660", 60226)] = DateTime.UtcNow,
			[StringDecoder.DecodeString("1ed2e7e0b8d549688c1daec3e4e34f3c", 59648)] = true
		};
		if (refreshTokenId != null)
		{
			jwtClaimsSet[StringDecoder.DecodeString("8864adb057c641e5a693892309337ace", 60650)] = refreshTokenId;
		}
		JsonWebSignature jsonWebSignature = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), jwtClaimsSet);
		jsonWebSignature.Sign(ShareSecret);
		return jsonWebSignature;
	}

	/// <summary>
	/// Uses DateTime.MaxValue for one time claim and sets no true flag, since IsValidToken checks
	/// trusted-program tokens against the shared secret regardless.
	/// </summary>
	internal JsonWebToken CreateTrustedProgramToken(global::Galdezo.Agent.Shared.ProcessContext program)
	{
		JwtClaimsSet jwtClaimsSet = new JwtClaimsSet
		{
			[StringDecoder.DecodeString("02fe82afeaab4e43a10232058e0796df", 60550)] = program.ID,
			[StringDecoder.DecodeString("871687eca80148bdb7f2ef0d38ff0cdd", 61081)] = zone.ID,
			[StringDecoder.DecodeString("8ecd5c24d48f4abf90c114d33b07f06e", 59786)] = 0,
			[StringDecoder.DecodeString("a32af93b6614444da42e43fd3db67a18", 57869)] = TokenType.TrustedProgram,
			[StringDecoder.DecodeString("1eabcb81e04d42dda1ecb712240ffaf8", 63572)] = DateTime.MaxValue,
			[StringDecoder.DecodeString("af30e4baaded4f38bcb2b65e87864cf3", 59216)] = DateTime.UtcNow
		};
		JsonWebSignature jsonWebSignature = new JsonWebSignature(new JwsHeader(JwsAlgorithm.HS256), jwtClaimsSet);
		jsonWebSignature.Sign(ShareSecret);
		return jsonWebSignature;
	}

	/// <summary>
	/// Looks up the key for keyId through the cache, so repeated checks with one key ID hit the
	/// keyring once; a missing key or any verification exception gives false.
	/// </summary>
	private bool VerifySignature(JsonWebSignature signature, string keyId)
	{
		AsymmetricAlgorithm s = Cache.GetOrAdd(keyId, delegate
		{
			return zone.Keyring.GetKey(keyId, StringDecoder.DecodeString("cf", 59136))?.AsAsymmetricAlgorithm();
		});
		if (s == null)
		{
			return false;
		}
		try
		{
			signature.VerifySignature(s);
		}
		catch (Exception)
		{
			return false;
		}
		return true;
	}

	internal bool IsValidToken(TokenType type, JsonWebToken token)
	{
		if (!(token is JsonWebSignature jsonWebSignature))
		{
			return false;
		}
		// Workspace and refresh tokens with the true flag, and every trusted-program token, must
		// be HS256 and verify with the shared secret; any other algorithm returns false.
		if ((token.Claims.TryGetValue(StringDecoder.DecodeString("6ad09a89a02147768c111b0845aa604b", 63041), out var value) && value is bool && (bool)value && (type == TokenType.Workspace || type == TokenType.Refresh)) || type == TokenType.TrustedProgram)
		{
			if (jsonWebSignature.Header.Algorithm == JwsAlgorithm.HS256)
			{
				try
				{
					jsonWebSignature.VerifySignature(ShareSecret);
				}
				catch (Exception)
				{
					return false;
				}
				return true;
			}
			return false;
		}
		// Other tokens use the key named in the header when present.
		if (!string.IsNullOrEmpty(jsonWebSignature.Header.KeyId))
		{
			return VerifySignature(jsonWebSignature, jsonWebSignature.Header.KeyId);
		}
		// Without a key ID, each keyring key of one usage is tried in turn until one verifies.
		foreach (JsonWebKey item in zone.Keyring.GetKeysByUsage(StringDecoder.DecodeString("74b142c4860e4227bbd95a1ec22859f6", 59080)))
		{
			if (VerifySignature(jsonWebSignature, item.Id))
			{
				return true;
			}
		}
		return false;
	}

	internal AccessToken ParseAccessToken(string token)
	{
		return CreateAccessToken(JsonWebToken.Parse(token));
	}

	/// <summary>
	/// The type is read from the token's own claim and parsed case-insensitively; a missing or
	/// unparsable type and a failed signature check both throw ArgumentException.
	/// </summary>
	internal AccessToken CreateAccessToken(JsonWebToken token)
	{
		if (token == null)
		{
			return null;
		}
		if (!token.Claims.TryGetValue(StringDecoder.DecodeString("6c0495c8677d46f48065476bb49181b5", 59872), out var value) || !Enum.TryParse<TokenType>(value?.ToString(), ignoreCase: true, out var result))
		{
			throw new ArgumentException(StringDecoder.DecodeString("fba9a5b1915c45abbc227de02e525e7c", 57575), StringDecoder.DecodeString("c78188043d9a4c179005046ac714c82b", 60103));
		}
		if (!IsValidToken(result, token))
		{
			throw new ArgumentException(StringDecoder.DecodeString("02cc48b4158a4bc6b4f5f0b55769e1b8", 61530));
		}
		switch (result)
		{
		case TokenType.Workspace:
			// A workspace token with a true value in this claim becomes DefaultWorkspaceToken;
			// otherwise AccessTokenWorkspace.
			if (token.Claims.TryGetValue(StringDecoder.DecodeString("3060266166d345198c4804338be6be23", 59151), out value) && value is bool && (bool)value)
			{
				return new DefaultWorkspaceToken(token);
			}
			return new AccessTokenWorkspace(token);
		case TokenType.TrustedProgram:
			return new TrustedProgramAccessToken(token);
		// Refresh tokens pass validation but yield no access token, as do any other types.
		case TokenType.Refresh:
			return null;
		default:
			return null;
		}
	}
}
