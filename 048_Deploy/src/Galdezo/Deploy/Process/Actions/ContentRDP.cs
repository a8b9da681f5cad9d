using System;
using System.Text;
using System.Diagnostics;
using System.CodeDom;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Security.Cryptography;

using Galdezo.Deploy;
using Galdezo.Logger;
using Galdezo.Vfs;
using Galdezo.Agent.Shared.Credentials;
using CredentialRecord = Galdezo.Agent.Shared.Credentials.Credential;

namespace Galdezo.Deploy.Process.Actions
{
	public class ContentRDP : ActionHandler<ContentRDP.Data>
	{
		public class Data
		{
			// Data
			public string content;
			public bool tryRdClient;
		}

		private static byte[] Encrypt(string target, string data)
		{
			byte[] source = Encoding.Unicode.GetBytes(target);

			byte[] entropy = new byte[source.Length + 2];

			System.Buffer.BlockCopy(source, 0, entropy, 0, source.Length);

			source = Encoding.Unicode.GetBytes(data);

			byte[] cleartext = new byte[source.Length + 2];
			Buffer.BlockCopy(source, 0, cleartext, 0, source.Length);

			return ProtectedData.Protect(cleartext, entropy, DataProtectionScope.CurrentUser);
		}

		private static string Decrypt(string target, byte[] data)
		{
			byte[] source = Encoding.Unicode.GetBytes(target);

			byte[] entropy = new byte[source.Length + 2];

			System.Buffer.BlockCopy(source, 0, entropy, 0, source.Length);

			byte[] cleartext = ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);

			if (cleartext.Length > 2)
				return Encoding.Unicode.GetString(cleartext, 0, cleartext.Length - 2);

			return null;
		}

		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
		{
			// Get the content
			string content = ActionHandler.Content(context, action, data.content);
			if (content == null)
				throw new System.SystemException(@"No RDP content found");

			// Load
			SignatureLoader file = new SignatureLoader();
			file.LoadFromFile(content);
			LogManager.Write(LogLevel.Debug,"Credential specified on launch of RDP file:", credential != null);

			if (data.tryRdClient)
			{
				LogManager.Write(LogLevel.Debug,"Checking for RDClient");
				string rdpExe = variables.Parse(@"${System.Environment.SystemDirectory}\mstsc.exe");
				if (!VfsFile.Open(rdpExe).Exists)
					rdpExe = variables.Parse(@"${Environment.SystemDirectory}\mstsc.exe");

				if (!VfsFile.Open(rdpExe).Exists)
					LogManager.Write(LogLevel.Debug,"RDClient not found... fallback to mstsc");
				else if (credential == null)
					LogManager.Write(LogLevel.Debug,"no credential present... fallback to mstsc");
				else if (file.Identity == null)
					LogManager.Write(LogLevel.Debug,"The RDP file does not contain an entry with the computer name... fallback to mstsc");
				else
				{
					LogManager.Write(LogLevel.Debug,"RDC Username :", credential.UserName);
					LogManager.Write(LogLevel.Debug,"RDC Computer :", file.Identity);

					string pwTargetName = string.Format("Galdezo.Deploy.Process;RDP;{0};{1}", file.Identity, credential.UserName);
					
					try
					{
						CredentialRecord storedCred;
						if (CredentialManager.TryGetCredential(pwTargetName, CredentialType.Generic, out storedCred))
						{
							string storedPassword = null;
							try { storedPassword = (storedCred.Secret != null) ? Decrypt(pwTargetName, storedCred.Secret) : null; }
							catch { storedPassword = null; }
								
							if (storedPassword == null || !string.Equals(storedPassword, credential.Password))
							{
								LogManager.Write(LogLevel.Debug, "Updating Credential for :", file.Identity, credential.UserName);
								storedCred.Secret = Encrypt(pwTargetName, credential.Password);
								storedCred.Persistance = CredentialPersistence.Device;

								CredentialManager.SetCredential(storedCred);
							}
						}
						else
						{
							LogManager.Write(LogLevel.Debug, "Writing new Credential for :", file.Identity, credential.UserName);

							storedCred = new CredentialRecord(pwTargetName, CredentialType.Generic)
							{
								Persistance = CredentialPersistence.Device,
								UserName = credential.UserName,
								Secret = Encrypt(pwTargetName, credential.Password)
							};

							CredentialManager.SetCredential(storedCred);
						}
					}
					catch (Exception ex)
					{
						LogManager.Write(LogLevel.Debug, "Unable to write Credential for RDP connection:", ex.ToString());
					}

					try
					{
						ProcessStartInfo rdp = new ProcessStartInfo(rdpExe, "\"" + content + "\" /u=\"" + credential.UserName + "\"");
						rdp.WindowStyle = ProcessWindowStyle.Normal;

						using (System.Diagnostics.Process.Start(rdp))
						{
						}
						return;
					}
					catch (Exception e)
					{
						LogManager.Write(LogLevel.Debug, "Cannot start RDClient:", e.ToString());
					}
				}
			}

			// Credential?
			if (credential != null)
			{
				LogManager.Write(LogLevel.Debug,"Domain   :", credential.Domain);
				LogManager.Write(LogLevel.Debug,"RDC Username :", credential.UserName);

				if(file.Thumbprint != null)
					LogManager.Write(LogLevel.Debug,"set file.Domain :", file.Thumbprint);
				if(file.Identity != null)
					LogManager.Write(LogLevel.Debug,"RDC Computer :", file.Identity);

				try
				{
					file.Verify(credential.Identity, credential.Password);
					return;
				}
				catch (Exception e)
				{			
					LogManager.Write(LogLevel.Warning, "unable to set password for rdp config file: ", e.ToString());
				}
			}

			// Start process
			ProcessStartInfo mstsc = new ProcessStartInfo("mstsc.exe", "\"" + content + "\"");
			mstsc.WindowStyle = ProcessWindowStyle.Normal;

			using (System.Diagnostics.Process.Start(mstsc))
			{
			}
		}
	}
}
