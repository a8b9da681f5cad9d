/*
 * Wraps group queries and membership changes over an ADClient. Each query builds a URL from
 * client.Resource plus a decoded path, sends it through SendRequest, and follows @odata.nextLink
 * pages until none remain. The listing methods are lazy iterators, so no request goes out until
 * the caller enumerates. Most of them skip groups that are not security-enabled when the client's
 * SecurityEnabledOnly flag is set. Memberships walks MemberOf recursively, while AddMember and
 * RemoveMember treat a member that is already present or already absent as success.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.Azure
{
	public class Groups
	{
		/// <summary>
		/// Shared request sender, which also supplies the base Resource URL and the
		/// SecurityEnabledOnly flag read by the queries.
		/// </summary>
		private readonly ADClient client;
		internal Groups(ADClient client) { this.client = client; }

		/// <summary>
		/// Returns null both when the service reports Request_ResourceNotFound and when the group
		/// exists but is filtered out by SecurityEnabledOnly; other OData errors propagate.
		/// </summary>
		public Group Get(Guid objectId)
		{
			try
			{
				Group i = (Group)client.SendRequest(client.Resource + StringDecoder.Decode("", 63430) + objectId, typeof(Group), null, null, 0);
				if (i.SecurityEnabled || !client.SecurityEnabledOnly)
					return i;
				return null;
			}
			catch (ODataException ex) { if (ex.Code.Equals("Request_ResourceNotFound")) return null; throw; }
		}

		public IEnumerable<Group> List()
		{
			string url = client.Resource + StringDecoder.Decode("", 59787);
			GroupList result;

			do
			{
				result = (GroupList)client.SendRequest(url, typeof(GroupList), null, null, 0);
				// An empty or missing page ends the listing, even if the page carried a nextLink.
				if (result == null || result.Groups == null || result.Groups.Count == 0)
					break;

				foreach (Group i in result.Groups)
				{
					if (!i.SecurityEnabled && client.SecurityEnabledOnly)
						continue;
					yield return i;
				}

				if (result.nextLink == null)
					break;
				url = result.nextLink;
				result = null;
			}
			while (true);
		}

		/// <summary>
		/// Starts from the stored delta link if there is one, otherwise from a fresh delta query.
		/// Entries with Removed set are yielded whatever their security flag, so callers still
		/// learn of deletions. The new deltaLink is saved into context only when enumeration
		/// reaches the final page, so stopping early keeps the old token.
		/// </summary>
		public IEnumerable<Group> Delta(DeltaContext context)
		{
			string url = context.DeltaToken ?? client.Resource + StringDecoder.Decode("", 57585) + QuerySuffix;
			GroupList result;

			do
			{
				result = (GroupList)client.SendRequest(url, typeof(GroupList), null, null, 0);
				// Unlike List, an empty page does not stop here; only the links decide whether to
				// continue.
				if (result == null || result.Groups == null)
					break;

				foreach (Group i in result.Groups)
				{
					if (i.Removed == null && !i.SecurityEnabled && client.SecurityEnabledOnly)
						continue;
					yield return i;
				}

				if (result.deltaLink != null)
				{
					context.DeltaToken = result.deltaLink;
					break;
				}
				if (result.nextLink == null)
					break;
				url = result.nextLink;
				result = null;
			}
			while (true);
		}

		public IEnumerable<Group> MemberOf(Guid id)
		{
			MemberOfList result;
			string url = client.Resource + String.Format(StringDecoder.Decode("", 62918) + QuerySuffix, id);

			do
			{
				result = (MemberOfList)client.SendRequest(url, typeof(MemberOfList), null, null, 0);
				if (result == null || result.Groups == null || result.Groups.Count == 0)
					break;

				foreach (Group i in result.Groups)
				{
					if (!i.SecurityEnabled && client.SecurityEnabledOnly)
						continue;

					yield return i;
				}

				// A null nextLink ends the loop after the current page.
				url = result.nextLink;
				result = null;
			}
			while (url != null);
		}

		public IEnumerable<DirectoryObject> Members(Guid objectId, bool recursive = false)
		{
			string url = client.Resource + StringDecoder.Decode("", 57834) + objectId + (recursive ? StringDecoder.Decode("", 59499) : StringDecoder.Decode("", 58612)) + StringDecoder.Decode("", 59204) + Users.SelectFields + StringDecoder.Decode("", 63688) + QuerySuffix;
			MemberList result;

			do
			{
				result = null;
				try
				{ result = (MemberList)client.SendRequest(url, typeof(MemberList), null, null, 0); }
				catch (ODataException ex) { if (!ex.Code.Equals("invalidArgument", StringComparison.OrdinalIgnoreCase)) throw; }
				if (result == null || result.members == null || result.members.Count == 0)
					break;

				foreach (var i in result.members)
				{
					object type;
					if (!i.TryGetValue("@odata.type", out type))
						continue;
					String t = type as string;
					if (t == null)
						continue;

					if (t.Equals("#microsoft.graph.user", StringComparison.OrdinalIgnoreCase))
					{
						// Members arrive as raw dictionaries and are converted only once their
						// type is known.
						User u = JsonSerializer.FromJSON<User>((object)i, (JsonObjectContract)null);
						if (!u.Enabled) continue;

						yield return u;
						continue;
					}
					if (t.Equals("#microsoft.graph.group", StringComparison.OrdinalIgnoreCase))
					{
						Group g = JsonSerializer.FromJSON<Group>((object)i, (JsonObjectContract)null);
						if (!g.SecurityEnabled) continue;

						yield return g;
						continue;
					}
				}

				url = result.nextLink;
				result = null;
			}
			while (url != null);
		}

		/// <summary>
		/// Unlike the iterators, this sends every request before it returns. The set holds objectId
		/// itself plus every group reachable through MemberOf; for example, a user in A, where A is
		/// in B, gives {user, A, B}.
		/// </summary>
		public IEnumerable<Guid> Memberships(Guid objectId)
		{
			HashSet<Guid> ids = new HashSet<Guid>();
			ids.Add(objectId);

			addMemberships(ids, objectId);
			return ids;
		}

		private void addMemberships(HashSet<Guid> checkIDs, Guid objectId)
		{
			foreach (Group j in this.MemberOf(objectId))
			{
				if (!j.SecurityEnabled && client.SecurityEnabledOnly)
					continue;
				// HashSet.Add returns false for an ID already seen, which stops recursion on
				// cycles and on groups reached twice.
				if (!checkIDs.Add(j.ID))
					continue;

				this.addMemberships(checkIDs, j.ID);
			}
		}

		/// <summary>
		/// Returns true on success or when the member was already present; any other error throws,
		/// so false is never returned.
		/// </summary>
		public bool AddMember(Guid groupId, Guid memberId)
		{
			try
			{
				client.SendRequest(client.Resource + StringDecoder.Decode("", 58744) + groupId + StringDecoder.Decode("", 62451), null, new Dictionary<string, object>() { { "@odata.id", client.Resource + StringDecoder.Decode("", 62531) + memberId } }, "POST", 0);
			}
			catch (ODataException ex) { if (!ex.Code.Equals("ExistingObjectRefsAlreadyExistError")) throw; }
			return true;
		}

		/// <summary>
		/// A missing membership (Request_ResourceNotFound) counts as success, just as an existing
		/// one does in AddMember.
		/// </summary>
		public bool RemoveMember(Guid groupId, Guid memberId)
		{
			try
			{
				client.SendRequest(client.Resource + StringDecoder.Decode("", 59915) + groupId + StringDecoder.Decode("", 63166) + memberId + "/$ref", null, null, "DELETE", 0);
			}
			catch (ODataException ex) { if (!ex.Code.Equals("Request_ResourceNotFound")) throw; }
			return true;
		}

		/// <summary>
		/// Appended to the delta, MemberOf and Members URLs.
		/// </summary>
		internal static readonly string QuerySuffix = StringDecoder.Decode("", 62190);

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class GroupList
		{
			[JsonProperty(Name = "@odata.deltaLink")]
			internal string deltaLink;
			[JsonProperty(Name = "@odata.nextLink")]
			internal string nextLink;
			[JsonProperty(Name = "value")]
			internal List<Group> Groups = new List<Group>();
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class MemberOfList : ADClient.ODataResult
		{
			[JsonProperty(Name = "@odata.nextLink")]
			internal string nextLink;
			[JsonProperty(Name = "value")]
			internal List<Group> Groups = new List<Group>();
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class MemberList
		{
			[JsonProperty(Name = "@odata.nextLink")]
			internal string nextLink;
			[JsonProperty(Name = "value")]
			internal List<Dictionary<string, object>> members = new List<Dictionary<string, object>>();
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class IDList
		{
			[JsonProperty(Name = "value")]
			internal List<Guid> IDs = new List<Guid>();
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class getMemberGroups
		{
			[JsonProperty(Name = "securityEnabledOnly")]
			internal bool SecurityEnabled { get; set; }
		}
	}
}
