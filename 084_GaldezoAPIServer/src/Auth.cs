/*
 * Wraps the authentication endpoints as static methods, each pairing a request or response type
 * with a fixed route under auth/ and handing them to Connection.Send along with the caller's
 * ApiContext. Login, SSO, Logout, Status and Token.Begin do nothing beyond choosing the route and
 * the expected response type. Login and SSO both return a session Guid, and Status reports the
 * current session together with its identity, privileges and settings. The class holds no fields,
 * so no state is kept between calls.
 */
using System;
using Galdezo.Json;
using Galdezo.API.Common;

namespace Galdezo.API.Server
{
	public static class Auth
	{
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class LoginRequest : RequestBase
		{
			[JsonProperty]
			public bool api;
			[JsonProperty]
			public AuthType type;
			[JsonProperty]
			public string username;
			[JsonProperty]
			public string password;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class LoginResponse : ResponseBase
		{
			[JsonProperty]
			public Guid sessionId;
		}

		/// <summary>
		/// The request object is passed as the third argument so its fields are sent; sessionId is
		/// the only field LoginResponse adds to ResponseBase.
		/// </summary>
		public static LoginResponse Login(ApiContext context, LoginRequest request)
		{
			return Connection.Send<LoginResponse>(
				context,
				$"auth/login",
				request
			);
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class LogoutResponse : ResponseBase
		{
			[JsonProperty]
			public string uri;
		}

		/// <summary>
		/// Uses the two-argument Send overload because logout carries no request object; the
		/// response adds only a uri string to ResponseBase.
		/// </summary>
		public static LogoutResponse Logout(ApiContext context)
		{
			return Connection.Send<LogoutResponse>(
				context,
				$"auth/logout"
			);
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class SSOResponse : ResponseBase
		{
			[JsonProperty]
			public Guid sessionId;
		}

		/// <summary>
		/// The auth type is interpolated into the route by its enum name, so the default argument
		/// gives the path auth/sso/Default, while an undefined numeric value would appear as its
		/// number instead.
		/// </summary>
		public static SSOResponse SSO(ApiContext context, AuthType type = AuthType.Default)
		{
			return Connection.Send<SSOResponse>(
				context,
				$"auth/sso/{type}"
			);
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class StatusResponseVariable
		{
			[JsonProperty]
			public bool inherited;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public object value;
			[JsonProperty]
			public bool force;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class StatusResponsePrivileges
		{
			[JsonProperty]
			public string[] system;
			[JsonProperty]
			public string[] zone;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class StatusResponseLocation
		{
			[JsonProperty]
			public Guid locationId;
			[JsonProperty]
			public string name;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class StatusResponseTheme
		{
			[JsonProperty]
			public string id;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public string[] stylesheets;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class StatusResponseLicense
		{
			[JsonProperty]
			public Guid[] features;
		}

		/// <summary>
		/// A new instance has privileges and variables set to empty objects rather than null, while
		/// identity, license, location and themes start null. Approvals and expires are nullable
		/// ints, so an absent value can be told apart from zero.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class StatusResponse : ResponseBase
		{
			[JsonProperty]
			public JsonIdentityBase identity;
			[JsonProperty]
			public StatusResponsePrivileges privileges = new StatusResponsePrivileges();
			[JsonProperty]
			public System.Collections.Generic.List<StatusResponseVariable> variables = new System.Collections.Generic.List<StatusResponseVariable>();
			[JsonProperty]
			public bool approver;
			[JsonProperty]
			public int? approvals;
			[JsonProperty]
			public Guid sessionId;
			[JsonProperty]
			public Guid personalId;
			[JsonProperty]
			public Guid serverId;
			[JsonProperty]
			public Guid zoneId;
			[JsonProperty]
			public Guid systemId;
			[JsonProperty]
			public int? expires;
			[JsonProperty]
			public StatusResponseLicense license;
			[JsonProperty]
			public StatusResponseLocation location;
			[JsonProperty]
			public System.Collections.Generic.List<StatusResponseTheme> themes;
		}

		public static StatusResponse Status(ApiContext context)
		{
			return Connection.Send<StatusResponse>(
				context,
				$"auth/status"
			);
		}

		/// <summary>
		/// Begin sends a username, a sessionUri flag and a raw parameters string to
		/// auth/token/begin, and returns the url string from the response.
		/// </summary>
		public static class Token
		{
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class BeginRequest : RequestBase
			{
				[JsonProperty]
				public string username;
				[JsonProperty]
				public bool sessionUri;
				[JsonProperty]
				public string parameters;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class BeginResponse : ResponseBase
			{
				[JsonProperty]
				public string url;
			}

			public static BeginResponse Begin(ApiContext context, BeginRequest request)
			{
				return Connection.Send<BeginResponse>(
					context,
					$"auth/token/begin",
					request
				);
			}
		}
	}
}
