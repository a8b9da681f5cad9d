/*
 * Lists the identity sources of authenticators that are piped in one at a time. Each ProcessRecord
 * call unwraps the bound Authenticator with GetData and writes that authenticator's identity
 * sources at once. They are narrowed by Search or by a wildcard Name, or left unfiltered, so the
 * output for one input comes before the next input is processed.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management.Automation;
using EntityRef = Galdezo.Server.PowerShell.Types.EntityRef;
using IdentitySourceAuthenticator = Galdezo.API.Server.V3.IdentitySourceAuthenticator;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Get, "GaldezoAuthenticatorIdentitySource", DefaultParameterSetName = "None")]
	[OutputType("IdentitySourceAuthenticator")]
	public class GetAuthenticatorIdentitySource : BaseCmdlet
	{
		/// <summary>
		/// Bound in every parameter set and accepted from the pipeline, so piping several
		/// authenticators gives one lookup per authenticator.
		/// </summary>
		[Parameter(
			Position = 0,
			ValueFromPipeline = true,
			Mandatory = true)]
		[ValidateNotNull]
		public Types.Authenticator Authenticator { get; set; }

		[Parameter(
			Position = 1,
			ParameterSetName = "ID",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Guid[] ID { get; set; }

		[Parameter(
			Position = 1,
			ParameterSetName = "Reference",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public EntityRef[] EntityRef { get; set; }

		[Parameter(
			Position = 1,
			ParameterSetName = "Search",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Search { get; set; }

		[Parameter(
			Position = 1,
			ParameterSetName = "Name",
			Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Name { get; set; }

		private readonly HashSet<Guid> lookupTable = new HashSet<Guid>();

		protected override void ProcessRecord(GaldezoContext context)
		{
			List<object> _identitySourceAuthenticators = new List<object>(lookupTable.Count);
			// GetData yields the server-side authenticator whose AuthenticatorIdentitySources
			// collection is queried below.
			API.Server.V3.Authenticator _authenticator = Authenticator.GetData();

			switch (lookupTable.Count)
			{
				case 1:
					{
						_identitySourceAuthenticators.Add(_authenticator.AuthenticatorIdentitySources.List());
						break;
					}

				default:
					{
						if (lookupTable.Count > 1)
						{
							foreach (IdentitySourceAuthenticator _identitySourceAuthenticator in _authenticator.AuthenticatorIdentitySources.List())
							{
								if (lookupTable.Contains(_identitySourceAuthenticator.ID))
								{
									_identitySourceAuthenticators.Add(_identitySourceAuthenticator);
								}
							}

							break;
						}

						// Search is passed through unchanged as a server-side filter on this
						// authenticator's identity sources only.
						if (Search != null)
						{
							_identitySourceAuthenticators.AddRange(_authenticator.AuthenticatorIdentitySources.List(new Dictionary<string, object>()
							{
								{ IdentitySourceFilter.Search , Search }
							}));

							break;
						}

						if (Name != null)
						{
							// Name is lowercased and converted with WildcardToRegex, then framed
							// by NameFilter.Prefix and a trailing $ before it is sent as the name
							// filter.
							_identitySourceAuthenticators.AddRange(_authenticator.AuthenticatorIdentitySources.List(new Dictionary<string, object>()
							{
								{ IdentitySourceFilter.Name , NameFilter.Prefix + WildcardToRegex(Name.ToLower()) + "$" }
							}));

							break;
						}

						// Without Search or Name, every identity source of the authenticator is
						// written.
						_identitySourceAuthenticators.AddRange(_authenticator.AuthenticatorIdentitySources.List());
						break;
					}
			}

			// Passing true makes WriteObject enumerate the list, so each identity source is
			// emitted separately.
			WriteObject(_identitySourceAuthenticators, true);
		}
	}
}
