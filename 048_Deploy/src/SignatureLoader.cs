/*
 * Reads a text file of key lines, taking a duty identity from one prefixed line and, from a base64
 * CMS signature line, the thumbprint of a certificate chosen as the signer. Verify then uses those
 * values with a COM object created by ProgID: it unmounts any existing mount of the identity,
 * deploys source to target with the thumbprint, remounts, and stores the whole file text on the
 * driver before saving. LoadFromFile must run before Verify, since Verify throws while the
 * identity or thumbprint is still unset.
 */
using System;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Galdezo.Logger;

class SignatureLoader
{
	/// <summary>
	/// Whole file text with its lines rejoined by Environment.NewLine, so the file's own line
	/// endings are not kept; it is handed to the driver at the end of Verify.
	/// </summary>
	private string content;

	private string identity;

	private string thumbprint;

	internal string Identity
	{
		get
		{
			return this.identity;
		}
		private set
		{
			this.identity = value;
		}
	}

	internal string Thumbprint
	{
		get
		{
			return this.thumbprint;
		}
		private set
		{
			this.thumbprint = value;
		}
	}

	internal SignatureLoader()
	{
	}

	/// <summary>
	/// A null separator splits on whitespace, and dropping empty entries before joining removes all
	/// of it, e.g. "ab c\td" becomes "abcd"; a null value throws.
	/// </summary>
	internal static string StripWhitespace(string value)
	{
		return string.Join("", value.Split((string[])null, StringSplitOptions.RemoveEmptyEntries));
	}

	internal void LoadFromFile(string path)
	{
		string[] fileLines = File.ReadAllLines(path);
		this.content = string.Join(Environment.NewLine, fileLines);
		string[] lines = fileLines;
		for (int index = 0; index < lines.Length; index++)
		{
			string line = lines[index];
			// Matching is case-insensitive, and when several lines match, the last one wins.
			if (line.StartsWith("GALDEZO_DUTY=", StringComparison.OrdinalIgnoreCase))
			{
				this.Identity = line.Substring(15).Trim();
			}
			else
			{
				if (line.StartsWith("SIGNATURE=", StringComparison.OrdinalIgnoreCase))
				{
					byte[] data = Convert.FromBase64String(StripWhitespace(line.Substring(12)));
					// The first 12 decoded bytes are dropped before CMS decoding; with fewer than
					// 12 bytes the array size is negative and this throws.
					byte[] encoded = new byte[data.Length - 12];
					Array.Copy(data, 12, encoded, 0, encoded.Length);
					SignedCms cms = new SignedCms();
					cms.Decode(encoded);
					if (cms.SignerInfos != null)
					{
						SignerInfoEnumerator signers = cms.SignerInfos.GetEnumerator();
						while (signers.MoveNext())
						{
							SignerInfo signer = signers.Current;
							if (signer.Certificate != null)
							{
								this.Thumbprint = signer.Certificate.Thumbprint;
								break;
							}
						}
					}
					// The first embedded certificate that is not a CA and whose Key Usage, if
					// present, includes DigitalSignature is taken; a certificate with neither
					// extension qualifies. Because this null check also sees values from earlier
					// SIGNATURE lines, a later line only replaces the thumbprint through a signer
					// certificate.
					if (this.Thumbprint == null)
					{
						X509Certificate2Enumerator certificates = cms.Certificates.GetEnumerator();
						while (certificates.MoveNext())
						{
							X509Certificate2 certificate = certificates.Current;
							bool isSigningCertificate = true;
							X509ExtensionEnumerator extensions = certificate.Extensions.GetEnumerator();
							while (extensions.MoveNext())
							{
								X509Extension extension = extensions.Current;
								if (extension.Oid.FriendlyName == "Key Usage" && !(extension as X509KeyUsageExtension).KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature))
								{
									isSigningCertificate = false;
									break;
								}
								if (extension.Oid.FriendlyName == "Basic Constraints" && (extension as X509BasicConstraintsExtension).CertificateAuthority)
								{
									isSigningCertificate = false;
									break;
								}
							}
							if (isSigningCertificate)
							{
								this.Thumbprint = certificate.Thumbprint;
								break;
							}
						}
					}
					if (this.Thumbprint == null)
					{
						// As a last resort the last certificate is taken; an empty collection
						// throws here.
						this.Thumbprint = cms.Certificates[cms.Certificates.Count - 1].Thumbprint;
					}
					if (!string.IsNullOrEmpty(this.Thumbprint))
					{
						// Thumbprint hex comes back uppercase, so "AB12" becomes "ab12".
						this.Thumbprint = this.Thumbprint.ToLower();
					}
				}
			}
		}
	}

	internal void Verify(string source, string target)
	{
		string currentIdentity = this.Identity;
		if (currentIdentity == null || this.Identity.Length == 0)
		{
			throw new InvalidOperationException("Missing Galdezo Duty");
		}
		if (this.Thumbprint == null)
		{
			throw new InvalidOperationException("Failed to sign content: Content not signed by Galdezo");
		}
		Type driverType = Type.GetTypeFromProgID("GaldezoVfs");
		if (driverType == null)
		{
			throw new InvalidOperationException("Failed to sign content: Galdezo VFS driver not installed");
		}
		dynamic driver = Activator.CreateInstance(driverType);
		dynamic duties = driver.DutyToId;
		// Unmount failures are only logged, so deployment still goes ahead.
		try
		{
			if ((bool)duties.Mount(this.Identity, false))
			{
				duties.Unmount(this.Identity);
			}
		}
		catch (Exception unmountError)
		{
			LogManager.Write(LogLevel.Warning, "Failed to unmount existing duty from VFS: {0}", new object[]
			{
				unmountError.ToString()
			});
		}
		LogManager.Write(LogLevel.Debug, "Deploying duty {0} from {1} signed by {2} to VFS", new object[]
		{
			this.Identity,
			source,
			this.Thumbprint
		});
		// Unlike the mount steps this call is not guarded, so a failure here propagates and skips
		// the save below.
		duties.Deploy(this.Identity, source, target, this.Thumbprint, 15, 0);
		try
		{
			if (!(bool)duties.Mount(this.Identity, true))
			{
				LogManager.Write(LogLevel.Warning, "Duty deployed but mounting failed");
			}
			else
			{
				LogManager.Write(LogLevel.Debug, "Duty mounted");
			}
			duties.SetEnvironment(this.Identity, source);
			LogManager.Write(LogLevel.Debug, "Duty environment set");
		}
		catch (Exception mountError)
		{
			LogManager.Write(LogLevel.Warning, "Failed to mount duty after deploy: {0}", new object[]
			{
				mountError.ToString()
			});
		}
		// Runs even when mounting failed, since that error was only logged.
		driver.EnvironmentVariables = this.content;
		driver.IsFirstInstall = false;
		driver.Save();
		LogManager.Write(LogLevel.Debug, "Duty deployed");
	}
}
