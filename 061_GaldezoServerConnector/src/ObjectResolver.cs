/*
 * Maps each type's serialized member names to its fields and properties, and reads member values
 * by name or by dotted path. Resolve checks caller overrides first, then a direct member, and then
 * splits off the first path segment. It resolves that segment and continues on the segment's
 * value, using the resolver for that value's runtime type from the shared cache. GetOrCreate keeps
 * one resolver per type and contract in a static dictionary guarded by a reader-writer lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
	/// <summary>
	/// Resolves values of object members by their serialized names or by dotted paths.
	/// </summary>
	internal sealed class ObjectResolver
	{
		/// <summary>
		/// Keyed by the type's full name, plus "|" and the contract key when a contract is given.
		/// </summary>
		private static readonly Dictionary<string, ObjectResolver> resolvers = new Dictionary<string, ObjectResolver>(4, StringComparer.Ordinal);
		private static readonly ReaderWriterLockSlim resolversLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
		private static readonly char[] pathSeparator = new char[] { '.' };

		private readonly JsonObjectContract contract;
		private readonly Dictionary<string, MemberInfo> members = new Dictionary<string, MemberInfo>(16, StringComparer.Ordinal);

		internal ObjectResolver(Type type, JsonObjectContract contract)
		{
			this.contract = contract;
			AddMembers(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		}

		private void AddMembers(Type type, BindingFlags flags)
		{
			foreach(FieldInfo field in type.GetFields(flags))
			{
				// Auto-property backing fields carry this attribute, so such values are reached
				// only through their property.
				if(field.GetCustomAttribute<CompilerGeneratedAttribute>() != null)
					continue;

				object[] attributes = field.GetCustomAttributes(typeof(JsonPropertyAttribute), true);
				string name = attributes.Length != 0 && (attributes[0] as JsonPropertyAttribute).Name != null
					? (attributes[0] as JsonPropertyAttribute).Name
					: field.Name;

				// The name is the attribute's Name if set, else the member name, then passed
				// through the contract. Two members mapping to one name make Add throw, so
				// construction fails.
				members.Add(contract?.Name(name) ?? name, field);
			}

			foreach(PropertyInfo property in type.GetProperties(flags))
			{
				// Indexers need arguments to read, so they cannot be resolved by name.
				if(property.GetIndexParameters().Length != 0)
					continue;

				object[] attributes = property.GetCustomAttributes(typeof(JsonPropertyAttribute), true);
				string name = attributes.Length != 0 && (attributes[0] as JsonPropertyAttribute).Name != null
					? (attributes[0] as JsonPropertyAttribute).Name
					: property.Name;

				members.Add(contract?.Name(name) ?? name, property);
			}
		}

		/// <summary>
		/// Gets the type of the member with the specified name, or <see langword="null"/> if there is none.
		/// </summary>
		internal Type GetMemberType(string name)
		{
			if(!members.TryGetValue(name, out MemberInfo member))
				return null;

			if(member.MemberType == MemberTypes.Property)
				return (member as PropertyInfo).PropertyType;

			return (member as FieldInfo).FieldType;
		}

		/// <summary>
		/// Gets the value at the specified path of the specified object.
		/// </summary>
		internal object Resolve(object item, string path, Dictionary<string, Func<string, object, object>> overrides = null)
		{
			if(item == null || string.IsNullOrWhiteSpace(path))
				return null;

			// An override matches only the whole path and wins over real members. Nested calls
			// below pass no overrides, so the segments after the first dot are never overridden.
			if(overrides != null && overrides.TryGetValue(path, out Func<string, object, object> func))
				return func == null ? null : func(path, item);

			if(!members.TryGetValue(path, out MemberInfo member))
			{
				// A count of 2 splits only at the first dot. For example, "a.b.c" gives "a" and
				// "b.c", and the rest is handled recursively on the value of "a".
				string[] parts = path.Split(pathSeparator, 2);

				if(parts == null || parts.Length <= 1)
					return null;

				object parent = Resolve(item, parts[0]);

				if(parent == null)
					return null;

				ObjectResolver resolver = FromObject(parent, contract);

				if(resolver == null)
					return null;

				return resolver.Resolve(parent, parts[1]);
			}

			if(member.MemberType == MemberTypes.Property)
			{
				PropertyInfo property = member as PropertyInfo;

				// A write-only property resolves to null instead of throwing.
				return property.CanRead ? property.GetValue(item, null) : null;
			}

			return (member as FieldInfo).GetValue(item);
		}

		/// <summary>
		/// Gets the resolver for the type of the specified object.
		/// </summary>
		internal static ObjectResolver FromObject(object item, JsonObjectContract contract)
		{
			if(item == null)
				return null;

			return GetOrCreate(item.GetType(), contract);
		}

		/// <summary>
		/// Gets the cached resolver for the specified type and contract, creating it when needed.
		/// </summary>
		internal static ObjectResolver GetOrCreate(Type type, JsonObjectContract contract)
		{
			ObjectResolver resolver;
			string key = contract != null ? type.FullName + "|" + contract.Key : type.FullName;

			resolversLock.EnterReadLock();

			try
			{
				if(resolvers.TryGetValue(key, out resolver))
					return resolver;
			}
			finally
			{
				resolversLock.ExitReadLock();
			}

			// Built outside both locks so reflection does not block readers. If another thread
			// stored the key first, its instance is returned and this one is dropped.
			ObjectResolver created = new ObjectResolver(type, contract);

			resolversLock.EnterWriteLock();

			try
			{
				if(!resolvers.TryGetValue(key, out resolver))
					resolvers.Add(key, resolver = created);
			}
			finally
			{
				resolversLock.ExitWriteLock();
			}

			return resolver;
		}
	}
}
