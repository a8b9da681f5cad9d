/*
 * Acts as the local identity source. It finds, lists, adds and authenticates users, devices,
 * device collections and contexts whose stored Parent equals this source's Parent. It also holds
 * one built-in group and one built-in device collection that live only in memory. Each record
 * found is wrapped in a new identity object tied to this Provider.
 */
using Galdezo.Server.BLL;
using Galdezo.Server.DAL;
using Galdezo.Rest;
using Galdezo.Cache;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Galdezo.Server.IdentitySource.Local
{
	public class Provider : BLL.IdentitySource
	{
		/// <summary>
		/// Get checks this GUID before querying the collection store, so it always resolves to the
		/// in-memory collection.
		/// </summary>
		internal static readonly Guid DefaultCollectionId = Guid.Parse("fdb567df-a2ae-4390-9d0b-d622b4ce2982");

		internal readonly Group DefaultGroup;
		internal readonly DeviceCollection DefaultDeviceCollection;
		private static readonly AuthenticationMethod[] SupportedMethods = new AuthenticationMethod[] { AuthenticationMethod.Login, AuthenticationMethod.HTTP };

		/// <summary>
		/// Only Login and HTTP are offered; assigning another set throws.
		/// </summary>
		public override AuthenticationMethod[] Methods { get { return SupportedMethods; } set { throw new InvalidOperationException(); } }
		internal Guid ParentId { get { return this.data.Parent; } }

		public Provider(DAL.IdentitySource data) : base(data)
		{
			this.DefaultGroup = new Group(this);
			DefaultDeviceCollection = new DeviceCollection(this, new DAL.DeviceCollection() { ID = DefaultCollectionId, Name = "All Devices" });
		}

		internal static byte[] HashPassword(string password)
		{
			if (password == null) return null;

			// The hash is SHA-256 over the UTF-8 bytes of a fixed prefix, the password and the
			// system database ID. The same password therefore hashes differently on another system
			// database.
			using (var sha = global::System.Security.Cryptography.SHA256.Create()) return sha.ComputeHash(global::System.Text.Encoding.UTF8.GetBytes("4a696d2053686570617264" + password + BLL.Database.System.ID.ToString()));
		}

		public override void Add(Identity identity)
		{
			var user = identity as global::Galdezo.Server.IdentitySource.Local.User;

			// Accepts only a local User with no source yet. The source is set before Commit so the
			// saved user belongs to this Provider.
			if (!(identity is global::Galdezo.Server.IdentitySource.Local.User)) throw new RestBadRequestException();
			if (user.IdentitySource != null) throw new RestBadRequestException();
			user.IdentitySource = this;
			user.Commit();
		}

		public override global::Galdezo.Server.BLL.User Authenticate(AuthenticationMethod method, string username, string password)
		{
			// A null password is a bad request. A wrong one makes the lookup below return null, so
			// this returns null.
			if (password == null) throw new RestBadRequestException();
			var user = DAL.Users.Authenticate(this.data.Parent, username, Local.Provider.HashPassword(password));
			return user != null ? new User(this, user) : null;
		}

		protected override Identity Get(EntityType type, string id)
		{
			Guid guid;

			// A GUID is tried against each store the type allows, in the order user, device,
			// collection, context; the first record with a matching Parent wins, and Unknown tries
			// all four. A non-GUID id can only name the built-in group.
			if (Guid.TryParse(id, out guid))
			{
				if (type == EntityType.User || type == EntityType.Unknown)
				{
					// Users bypass the cache; the other kinds accept stale cached records.
					var user = global::Galdezo.Server.DAL.Users.Get(guid, CacheBehavior.Bypass, CacheAccess.Read);
					if (user != null && user.Parent.Equals(this.data.Parent)) return new User(this, user);
				}
				if (type == EntityType.Device || type == EntityType.Unknown)
				{
					var device = global::Galdezo.Server.DAL.Devices.Get(guid, CacheBehavior.Stale, CacheAccess.ReadWrite);
					if (device != null && device.Parent.Equals(this.data.Parent)) return new Device(this, device);
				}
				if (type == EntityType.DeviceCollection || type == EntityType.Unknown)
				{
					if (guid.Equals(Provider.DefaultCollectionId)) return DefaultDeviceCollection;
					var collection = global::Galdezo.Server.DAL.DeviceCollections.Get(guid, CacheBehavior.Stale, CacheAccess.ReadWrite);
					if (collection != null && collection.Parent.Equals(this.data.Parent)) return new DeviceCollection(this, collection);
				}
				if (type == EntityType.Context || type == EntityType.Unknown)
				{
					var context = global::Galdezo.Server.DAL.Contexts.Get(guid, CacheBehavior.Stale, CacheAccess.ReadWrite);
					if (context != null && context.Parent.Equals(this.data.Parent)) return new Context(this, context);
				}
			}
			else if ((type == EntityType.Group || type == EntityType.Unknown) && (string.Equals(id, this.DefaultGroup.Name, StringComparison.Ordinal) || string.Equals(id, this.DefaultGroup.ID, StringComparison.Ordinal))) return DefaultGroup;

			return null;
		}

		protected override int CompareTo(global::Galdezo.Server.DAL.IdentitySource data)
		{
			// A differing Hidden flag returns 1 without asking the base comparison.
			if (data.Hidden != this.data.Hidden) return 1;

			return base.CompareTo(data);
		}

		/// <summary>
		/// Yields lazily in this order: users, the group, the built-in collection then stored
		/// collections, devices, contexts. Only the user query uses the behavior argument.
		/// </summary>
		protected override IEnumerable<Identity> List(IdentityType flags, CacheBehavior behavior)
		{
			if (flags.HasFlag(IdentityType.User))
			{
				foreach (var user in Galdezo.Server.DAL.Users.List(this.data.Parent, behavior, CacheAccess.ReadWrite)) yield return new User(this, user);
			}
			if (flags.HasFlag(IdentityType.Group)) yield return this.DefaultGroup;
			if (flags.HasFlag(IdentityType.DeviceCollection))
			{
				yield return this.DefaultDeviceCollection;
				foreach (var collection in Galdezo.Server.DAL.DeviceCollections.List(this.data.Parent, CacheBehavior.Stale, CacheAccess.ReadWrite)) yield return new DeviceCollection(this, collection);
			}
			if (flags.HasFlag(IdentityType.Device))
			{
				foreach (var device in Galdezo.Server.DAL.Devices.List(this.data.Parent, CacheBehavior.Stale, CacheAccess.ReadWrite)) yield return new Device(this, device);
			}
			if (flags.HasFlag(IdentityType.Context))
			{
				foreach (var context in Galdezo.Server.DAL.Contexts.List(this.data.Parent, CacheBehavior.Stale, CacheAccess.ReadWrite)) yield return new Context(this, context);
			}

			yield break;
		}
	}
}
