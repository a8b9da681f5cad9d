using System;
using System.Collections.Generic;
using Galdezo.Common;

namespace Galdezo.Ldap
{
	/// <summary>
	/// LDAP exception
	/// </summary>
	[Serializable]
	public class LdapException : GaldezoException
	{
		#region LdapErrorCodes

		private readonly LdapErrorCode ec;
		private readonly string ed;

		#region Error codes

		private static readonly Dictionary<int, string> errorMessages = new Dictionary<int, string> { { 0, Lang.Usage }, { 1, Lang.SuccessfulResult }, { 2, Lang.OperationsError }, { 3, Lang.ConnectionFailed }, { 4, Lang.ProtocolError } };

		#endregion

		/// <summary>
		///     Error code
		/// </summary>
		public LdapErrorCode Code
		{
			get { return ec; }
		}

		/// <summary>
		///     Error description
		/// </summary>
		public string Description
		{
			get { return ed; }
		}

		#endregion

		#region Ctors

		#region Error code

		/// <summary>
		/// Handles LDAP Exception depending on the specified error code.
		/// </summary>
		/// <param name="code">ldap error code</param>
		public LdapException(LdapErrorCode code) : base(errorMessages.ContainsKey((int) code) ? errorMessages[(int) code] : Lang.UnknownLdapError, Lang.LdapErrorCode + code + ".") { ec = code; }

		/// <summary>
		/// Handles LDAP Exception depending on the specified error code.
		/// </summary>
		/// <param name="code">ldap error code</param>
		/// <param name="description">more detailed description</param>
		internal LdapException(LdapErrorCode code, string description) : base(errorMessages.ContainsKey((int) code) ? errorMessages[(int) code] : Lang.UnknownLdapError, Lang.LdapErrorCode + code + Lang.Dot + (description != null ? " " + description : ""))
		{
			ec = code;
			ed = description;
		}

		/// <summary>
		/// Handles LDAP Exception depending on the specified error code with params for error description.
		/// </summary>
		/// <param name="code">ldap error code</param>
		/// <param name="description">more detailed description</param>
		/// <param name="params">params to format description</param>
		internal LdapException(LdapErrorCode code, string description, params object[] @params) : this(code, string.Format(description, @params)) { }

		#endregion

		#region Unknown error

		/// <summary>
		/// Handles LDAP Exception for unknown error code.
		/// </summary>
		/// <param name="description">more detailed description</param>
		internal LdapException(string description) : this(LdapErrorCode.Unknown, description) { }

		#endregion

		#endregion
	}
}
