/*
 * Holds the wire models and the HTTP plumbing that every endpoint wrapper in this namespace goes
 * through. A wrapper sets primary on its request and calls CallEndpoint with a relative path.
 * CallEndpoint serializes the request to JSON in memory, SendRequest posts it to the agent, and
 * the reply stream is read back into the typed response. Transport errors and replies whose fault
 * field is set both surface as FaultException, so a returned response never carries a top-level
 * fault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Agent
{
	public static class Agent
	{
		#region "Request-Response model"

		/// <summary>
		/// Base address for every call; the relative paths given to CallEndpoint are resolved
		/// against it, so "api/v3/refresh" lands under its root path.
		/// </summary>
		static readonly Uri agentEndpoint = new Uri("http://localhost:6793/");
		/// <summary>
		/// Used for both writing requests and reading replies, so both directions share one naming
		/// and dictionary rule; opt-in serialization means only members marked JsonProperty go on
		/// the wire.
		/// </summary>
		static readonly JsonObjectContract JsonSafeContract = new JsonObjectContract
		{
			NameConversion = JsonNameConverter.StrictCamelBack,
			DictionaryFormat = DictionaryFormat.Array,
			MemberSerialization = MemberSerialization.OptIn
		};

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class LauncherRequest : RequestBase
		{
			[JsonProperty]
			public bool show = true;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class LauncherResponse : ResponseBase
		{
		}


		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class StatusResponseSession
		{
			[JsonProperty]
			public string name;
			[JsonProperty]
			public int sessionId;
			[JsonProperty]
			public bool current;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class StatusResponseModule
		{
			[JsonProperty]
			public string name;
			[JsonProperty]
			public string version;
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
		public class StatusResponseVariable
		{
			[JsonProperty]
			public string name;
			[JsonProperty]
			public string value;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class StatusResponse : ResponseBase
		{
			[JsonProperty]
			public StatusResponseLocation location;
			[JsonProperty]
			public List<StatusResponseVariable> variables = new List<StatusResponseVariable>();
			[JsonProperty]
			public List<StatusResponseSession> sessions = new List<StatusResponseSession>();
			[JsonProperty]
			public List<StatusResponseModule> modules = new List<StatusResponseModule>();
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class VersionRequest : RequestBase
		{
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class VersionResponse : ResponseBase
		{
			[JsonProperty]
			public int major;
			[JsonProperty]
			public int minor;
			[JsonProperty]
			public int revision;
			[JsonProperty]
			public int build;
			[JsonProperty]
			public string buildType;
			[JsonProperty]
			public string version;
		}


		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RefreshRequest : RequestBase
		{
			[JsonProperty]
			public bool events;
			[JsonProperty]
			public int eventType = 2;
			[JsonProperty]
			public int refreshType = 200;
		}
		
		public class RefreshResponseEntry
		{
		[JsonProperty]
		public Guid packageId;
		[JsonProperty]
		public Guid? zoneId;
		[JsonProperty]
		public string name;
		[JsonProperty]
		public string altName;
		[JsonProperty]
		public Guid? icon;
		[JsonProperty]
			public bool enabled;
		[JsonProperty]
		public bool? autoLaunch;
		[JsonProperty]
		public bool? favorite;
		[JsonProperty]
		public Guid? version;
		[JsonProperty]
		public bool? New;
		[JsonProperty]
		public int? status;
		[JsonProperty]
		public int? position;
		[JsonProperty]
		public bool editable;
		[JsonProperty]
		public bool removable;
		[JsonProperty]
		public int? rating;
		[JsonProperty]
		public bool web;
		[JsonProperty]
		public List<Guid> categories;
		[JsonProperty]
		public Guid? taskId;
		[JsonProperty]
		public int? progress;
		[JsonProperty]
		public bool repair;
		[JsonProperty]
		public bool installed;
	}

	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RefreshResponse : ResponseBase
		{
		[JsonProperty]
		public List<RefreshResponseEntry> packages = new List<RefreshResponseEntry>();
	}

		#endregion


		#region "API invocation plumbing"

		/// <summary>
		/// Returns the raw response stream, which the caller must dispose. Any exception,
		/// WebException or not, is rethrown as a FaultException with a connection error code and
		/// the original exception text.
		/// </summary>
		internal static Stream SendRequest(string url, Stream request)
		{
			var req = (HttpWebRequest)WebRequest.Create(new Uri(agentEndpoint, url));
			req.Method = "POST";
			req.AllowAutoRedirect = true;
			req.Accept = "application/json; charset=utf-8";
			req.ContentType = "application/json; charset=utf-8";
			try
			{
				Stream reqStream;
				if (request != null)
				{
					req.ContentLength = request.Length;

					reqStream = req.GetRequestStream();
					// Rewinds because serialization leaves the position at the end; without it
					// CopyTo would write nothing while the declared length promises the whole
					// buffer.
					request.Position = 0;
					request.CopyTo(reqStream);
					reqStream.Close();
				}
				else
				{
					// A null body still makes a POST, with an empty payload.
					req.ContentLength = 0;
				}
				// Non-success status codes make GetResponse throw a WebException, which is turned
				// into a connection fault below.
				var result = (HttpWebResponse)req.GetResponse();
				return result.GetResponseStream();
			}
			catch (WebException ex)
			{
				throw new FaultException(Galdezo.API.Common.FaultCode.ConnectionError, ex.ToString());
			}
			catch (Exception ex)
			{
				throw new FaultException(Galdezo.API.Common.FaultCode.ConnectionError, ex.ToString());
			}
		}


		/// <summary>
		/// A null request is posted as an empty body; otherwise the object is serialized into a
		/// memory buffer that stays open until SendRequest has copied it.
		/// </summary>
		internal static T CallEndpoint<T>(string url, object request) where T : ResponseBase
		{
			Stream respStream;
			if (request != null)
			{
				// The buffer starts at 1024 bytes and grows as needed; the using block closes it
				// only after the send.
				using (var reqStream = new StreamWriter(new MemoryStream(1024)))
				{
					JsonSerializer.ToStream(request, reqStream, JsonSafeContract);
					respStream = SendRequest(url, reqStream.BaseStream);
				}
			}
			else
				respStream = SendRequest(url, null);
			try
			{
				var response = JsonSerializer.FromStream<T>(respStream, JsonSafeContract);
				// A null response is returned as null; only a non-null fault field raises the
				// exception.
				if (response != null && response.fault != null)
				{
					throw new FaultException(response);
				}
				return response;
			}
			finally
			{
				// Releases the HTTP response even when deserialization or the fault check throws.
				if (respStream != null)
					respStream.Dispose();
			}
		}

		public static LauncherResponse Launcher(LauncherRequest request)
		{
			// A null request skips the flag and goes out as an empty body.
			if (request != null)
				request.primary = true;
			return Agent.CallEndpoint<Agent.LauncherResponse>("api/v3/launcher", request);
		}

		public static VersionResponse Version()
		{
			var request = new VersionRequest();
			request.primary = true;
			return Agent.CallEndpoint<Agent.VersionResponse>("api/v3/version", request);
		}

		public static RefreshResponse Refresh(RefreshRequest request)
		{
			if (request != null)
				request.primary = true;
			return Agent.CallEndpoint<Agent.RefreshResponse>("api/v3/refresh", request);
		}
		#endregion
	}
}
