// Stand-in for ComponentSpace.SAML2 (third-party, not served): the errors its SAML bindings raise.
using System;

namespace ComponentSpace.SAML2.Exceptions
{
	public class SAMLException : Exception
	{
		public SAMLException(string message) : base(message)
		{
		}

		public SAMLException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>A message that a binding can't receive, or whose signature does not hold.</summary>
	public class SAMLBindingException : SAMLException
	{
		public SAMLBindingException(string message) : base(message)
		{
		}

		public SAMLBindingException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
