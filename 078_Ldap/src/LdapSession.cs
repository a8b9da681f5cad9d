/*
 * Wraps one LDAP client bound to a single configured server and forwards user, group, membership,
 * password, photo and container requests to it. Every forwarding method catches LdapException and
 * rethrows it unchanged. When the code is Unavailable, it first marks the session unavailable for
 * thirty seconds, so callers still see the error while session ordering can move this server
 * behind available ones. The client is built once in the constructor from the provider config and
 * server settings, including each configured search context.
 */
using Galdezo.Ldap;
using Galdezo.Logger;
using Galdezo.Server.BLL;
using Galdezo.Server.IdentitySource.Ldap;
using System;
using System.Collections.Generic;
using System.Net;
using Container = Galdezo.Ldap.Container;
using Server = Galdezo.Server.IdentitySource.Ldap.Server;
using User = Galdezo.Ldap.User;
using UserPhoto = Galdezo.Server.IdentitySource.Ldap.UserPhoto;

class LdapSession
{
	private readonly global::Galdezo.Ldap.LDAPClient client;
	private readonly Server server;
	/// <summary>
	/// MinValue means available, and a time later than now means disabled until that moment.
	/// </summary>
	private DateTime disabledUntil = DateTime.MinValue;
	internal bool IsUnavailable
	{
		get => disabledUntil > DateTime.UtcNow;
		set
		{
			if (value)
			{
				var now = DateTime.UtcNow;
				// Logs only when an enabled session becomes disabled. A failure while already
				// disabled just extends the window without logging again.
				if (disabledUntil < now)
					LogManager.Write(LogLevel.Critical, "LDAP server {0} ({1}) temporarily disabled", server.Name, server.Address);
				// Each failure restarts the window. A failure at t=10s while disabled until t=20s
				// moves the end to t=40s.
				disabledUntil = now.AddSeconds(30);
			}
			else
				disabledUntil = DateTime.MinValue;
		}
	}
	/// <summary>
	/// Every schema type other than ActiveDirectory and JumpCloud maps to eDirectory.
	/// </summary>
	internal DirectoryType ToDirectoryType(LdapSchemaType type) => type switch
	{
		LdapSchemaType.ActiveDirectory => DirectoryType.ActiveDirectory,
		LdapSchemaType.JumpCloud => DirectoryType.JumpCloud,
		_ => DirectoryType.eDirectory
	};

	internal LdapSession(Provider.Config conf, Server server, NetworkCredential credential)
	{
		this.server = server;
		// The last argument is true only when the photo setting is Cached.
		client = new(ToDirectoryType(conf.schema), server.Address, (int)server.Port, server.Secure, credential, conf.photo == UserPhoto.Cached)
		{
			PageSize = server.PageSize,
			ConnectionTimeout = server.ConnectionTimeout,
			SearchTimeout = server.SearchTimeout
		};
		// Base scope searches only the OU itself, and every other scope value maps to Subtree.
		foreach (var context in conf.contexts)
			client.AddContext(context.Scope == ContextSearchScope.Base ? ContextScope.Base : ContextScope.Subtree, context.OU, context.Users, context.Groups);
	}

	internal int Priority => server.Priority;

	internal User AuthenticateUser(string nativeID, string password)
	{
		try
		{
			// An unknown user raises the same InvalidCredentials error as a wrong password, so the
			// caller cannot tell the two apart.
			var user = client.Users.Get(nativeID) ?? throw new LdapException(LdapErrorCode.InvalidCredentials);
			// A null password returns the found user without calling VerifyAuthorization.
			if (password == null || client.VerifyAuthorization(user, password))
				return user;
		}
		catch (LdapException e)
		{
			// Any LdapException, including the InvalidCredentials thrown just above, lands here.
			// Only Unavailable disables the session.
			if (e.Code == LdapErrorCode.Unavailable)
				IsUnavailable = true;
			throw;
		}

		// Reached only when VerifyAuthorization returned false.
		throw new LdapException(LdapErrorCode.InvalidCredentials);
	}

	internal DirectoryObject GetDirectoryObject(string nativeId, EntityType type)
	{
		try
		{
			// Unknown type tries users first and then groups, so a key matching both resolves to
			// the user. The method returns null when neither matches.
			if (type == EntityType.User || type == EntityType.Unknown)
			{
				var user = client.Users.Get(nativeId);
				if (user != null)
					return user;
			}

			if (type == EntityType.Group || type == EntityType.Unknown)
			{
				var group = client.Groups.Get(nativeId);
				if (group != null)
					return group;
			}
			return null;
		}
		catch (LdapException e)
		{
			if (e.Code == LdapErrorCode.Unavailable)
				IsUnavailable = true;
			throw;
		}
	}

	/// <summary>
	/// This is an iterator, so no directory call happens until the sequence is enumerated. Users
	/// are listed before groups when both flags are set.
	/// </summary>
	IEnumerable<DirectoryObject> EnumerateAll(IdentityType type)
	{
		if (type.HasFlag(IdentityType.User))
		{
			foreach (var user in client.Users.List())
				yield return user;
		}

		if (type.HasFlag(IdentityType.Group))
		{
			foreach (var group in client.Groups.List())
				yield return group;
		}
	}

	internal IEnumerable<DirectoryObject> ListDirectoryObjects(IdentityType type)
	{
		try
		{
			return EnumerateAll(type);
		}
		catch (LdapException e)
		{
			if (e.Code == LdapErrorCode.Unavailable)
				IsUnavailable = true;
			throw;
		}
	}

	internal User GetManager(string nativeID)
	{
		try
		{
			return client.Users.Manager(nativeID);
		}
		catch (LdapException e)
		{
			if (e.Code == LdapErrorCode.Unavailable)
				IsUnavailable = true;
			throw;
		}
	}

	internal IEnumerable<global::Galdezo.Ldap.Group> GetTransitiveMemberships(DirectoryObjectType type, string nativeId)
	{
		try
		{
			// Any type other than User is looked up through the group collection. Passing true
			// asks for transitive memberships.
			if (type == DirectoryObjectType.User)
				return client.Users.Memberships(nativeId, true);
			else
				return client.Groups.Memberships(nativeId, true);
		}
		catch (LdapException e)
		{
			if (e.Code == LdapErrorCode.Unavailable)
				IsUnavailable = true;
			throw;
		}
	}

	internal bool ModifyGroupMembership(string nativeID, string targetNativeID, bool add)
	{
		try
		{
			return client.Groups.ModifyMembership(nativeID, targetNativeID, add);
		}
		catch (LdapException e)
		{
			if (e.Code == LdapErrorCode.Unavailable)
				IsUnavailable = true;
			throw;
		}
	}

	internal IEnumerable<global::Galdezo.Ldap.Group> GetDirectMemberships(DirectoryObjectType type, string nativeId)
	{
		try
		{
			// Matches GetTransitiveMemberships except that false asks for direct memberships only.
			if (type == DirectoryObjectType.User)
				return client.Users.Memberships(nativeId, false);
			else
				return client.Groups.Memberships(nativeId, false);
		}
		catch (LdapException e)
		{
			if (e.Code == LdapErrorCode.Unavailable)
				IsUnavailable = true;
			throw;
		}
	}

	internal IEnumerable<DirectoryObject> GetGroupMembers(string nativeId, bool transitive)
	{
		try
		{
			return client.Groups.Members(nativeId, transitive);
		}
		catch (LdapException e)
		{
			if (e.Code == LdapErrorCode.Unavailable)
				IsUnavailable = true;
			throw;
		}
	}

	internal bool SetPassword(string nativeID, string oldPassword, string newPassword)
	{
		try
		{
			return client.Users.SetPassword(nativeID, oldPassword, newPassword);
		}
		catch (LdapException e)
		{
			if (e.Code == LdapErrorCode.Unavailable)
				IsUnavailable = true;
			throw;
		}
	}

	internal byte[] GetPhoto(string nativeID)
	{
		try
		{
			return client.Users.Photo(nativeID);
		}
		catch (LdapException e)
		{
			if (e.Code == LdapErrorCode.Unavailable)
				IsUnavailable = true;
			throw;
		}
	}

	internal IEnumerable<Container> ListContainers(string basedn)
	{
		try
		{
			return client.Containers.List(basedn);
		}
		catch (LdapException e)
		{
			if (e.Code == LdapErrorCode.Unavailable)
				IsUnavailable = true;
			throw;
		}
	}
}
