/*
 * Declares a request handler that uses a session cookie, with nested JSON shapes for a contract
 * request and for a result listing available contracts and method actions.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;
using Galdezo.Server.BLL;
using Galdezo.Server.DAL;
using Galdezo.WebServer;

namespace Galdezo.Server.Auth.Contracts
{
	public class List : BLL.RequestHandler
	{
		public List() : base("")
		{
			// Enabled in the constructor, so every instance of this handler uses a session cookie.
			SessionCookie = true;
		}

		protected override void HandleRequest(HttpContext httpContext, EnvironmentContext context)
		{
		}

		/// <summary>
		/// OptOut serializes every public field unless it is excluded, so adding a field changes
		/// the JSON shape.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
		internal class Request
		{

			public string contract;

			public bool engage = true;

			public int ensuranceLevel;

			public string username;

			public bool silent;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
		internal class AvailableContract
		{

			public Guid id;

			public string name;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
		internal class MethodAction
		{

			public Guid actionId;

			public string methodType;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
		internal class Result
		{

			/// <summary>
			/// This resolves to the generic collection type and not to the enclosing class, because
			/// name lookup matches type arity.
			/// </summary>
			public List<AvailableContract> contracts;

			public List<MethodAction> methodActions;
		}
	}
}
