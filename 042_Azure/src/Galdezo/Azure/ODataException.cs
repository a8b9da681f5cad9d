/*
 * Carries the service's OData error code, which callers compare against known codes, with the
 * request URL.
 */
using Galdezo.Common;

using System;

namespace Galdezo.Azure
{
	public class ODataException : GaldezoException
	{
		private readonly Uri requestUrl;
		internal ODataException(Uri requestUrl, string code, string message) : base(code, "OData error '" + code + "'" + (message != null ? ": " + message : ""))
		{ this.requestUrl = requestUrl; }
	}
}
