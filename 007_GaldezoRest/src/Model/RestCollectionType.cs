/*
 * Models a collection resource type through its item type. The constructor finds the element type
 * of an array, of IEnumerable<T> itself, or of the first IEnumerable<T> interface the native type
 * implements, and asks the model for the matching RestType. Type and annotation are taken from the
 * item type, and the name is the item name in square brackets. Create and Load turn an enumerable
 * input into the native collection shape (array, string hash set or list) by converting each
 * element through the item type. ResolveTarget builds a new collection over a target type related
 * to the item type by inheritance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Galdezo.Rest.Model
{
	public class RestCollectionType
		: RestType
	{
		protected RestType itemType;
		protected RestCollectionType baseType;
		private readonly string fullName;
		public override RestValueType Type
		{
			get
			{
				return this.itemType.Type;
			}
		}
		public override IRestAnnotation TypeAnnotation
		{
			get
			{
				return this.itemType.TypeAnnotation;
			}
		}
		public override string FullName
		{
			get
			{
				return this.fullName;
			}
		}
		public RestType ItemType
		{
			get
			{
				return this.itemType;
			}
		}
		private readonly HashSet<string> typeNames = new HashSet<string>();
		protected RestCollectionType(RestModel model, Type type)
			: base(model, type)
		{
			// A base collection is recorded only when the native base type carries
			// RestResourceAttribute, looked up with inheritance.
			Type baseNativeType = type.BaseType;
			if (baseNativeType != null && (Attribute.GetCustomAttribute(baseNativeType, typeof(RestResourceAttribute), true) as RestResourceAttribute) != null)
			{
				baseType = model.Get(baseNativeType, true) as RestCollectionType;
			}
			// Records the FullName of this type and of every type reached through BaseType,
			// stopping at the first null.
			RestType restType = this;
			RestType next;
			do
			{
				typeNames.Add(restType.FullName);
				next = restType.BaseType;
				restType = next;
			}
			while (next != null);
		}
		internal RestCollectionType(RestModel model, Type nativeType, RestResourceAttribute attribute)
			: this(model, nativeType)
		{
			Type type = null;
			if (nativeType.IsArray)
			{
				type = nativeType.GetElementType();
			}
			else
			{
				// Examples: Foo[] yields Foo, IEnumerable<string> yields string, and List<Foo>
				// yields Foo from its IEnumerable<Foo> interface; with several IEnumerable<T>
				// interfaces the first one GetInterfaces returns wins.
				if (nativeType.IsGenericType && nativeType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
				{
					type = nativeType.GetGenericArguments()[0];
				}
				else
				{
					Type[] interfaces;
					Type[] array = interfaces = nativeType.GetInterfaces();
					for (int i = 0; i < array.Length; i++)
					{
						Type interfaceType = interfaces[i];
						if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
						{
							type = interfaceType.GetGenericArguments()[0];
							break;
						}
					}
				} 
			}
			if (type != null)
			{
				itemType = model.Get(type, true);
			}
			// Reached both when no element type was found and when the model returned no RestType
			// for it.
			if (itemType == null)
			{
				throw new InvalidOperationException(string.Format("collection type not supported: {0}", nativeType));
			}
			// An item named Foo gives the collection name "[Foo]".
			fullName = "[" + itemType?.FullName + "]";
		}

		/// <summary>
		/// Returns null unless the target and item type inherit from one another in either
		/// direction; otherwise returns a fresh collection over IEnumerable&lt;target native
		/// type&gt;.
		/// </summary>
		internal override RestType ResolveTarget(RestType target)
		{
			if (!target.InheritsFrom(itemType) && !itemType.InheritsFrom(target))
			{
				return null;
			}
			Type[] types = new Type[]
			{
				target.NativeType
			};
			return new RestCollectionType(model, typeof(IEnumerable<>).MakeGenericType(types), null);
		}

		public override object Create(object input)
		{
			// Null, or a value whose runtime type is exactly the native type, is returned
			// unchanged without converting its items.
			if (input == null || input.GetType() == type)
			{
				return input;
			}
			if (!(input is IEnumerable))
			{
				throw new ArgumentException("input.Type != RestCollectionType", "input");
			}
			if (type.IsArray)
			{
				// Arrays require the input to be an IList, since it is cast and indexed by Count.
				IList list = (IList)input;
				IList array = (IList)Activator.CreateInstance(type, new object[]
				{
					list.Count
				});
				for (int i = 0; i < list.Count; i++)
				{
					array[i] = this.itemType.Create(list[i]);
				}
				return array;
			}
			if (type == typeof(HashSet<string>))
			{
				HashSet<string> hashSet = (HashSet<string>)Activator.CreateInstance(typeof(HashSet<string>), new object[0]);
				IEnumerator enumerator = (input as IEnumerable).GetEnumerator();
				while (enumerator.MoveNext())
				{
					object current = enumerator.Current;
					// A converted item that is null is added as null rather than as a string.
					hashSet.Add(this.itemType.Create(current)?.ToString());
				}
				return hashSet;
			}
			// A native type implementing IList is instantiated directly and needs a parameterless
			// constructor; any other type, such as IEnumerable<Foo>, becomes List<Foo>.
			Type fullType = typeof(IList).IsAssignableFrom(type) ? type : typeof(List<>).MakeGenericType(new Type[]
			{
				itemType.NativeType
			});
			IList result = (IList)Activator.CreateInstance(fullType);
			IEnumerator itemEnumerator = (input as IEnumerable).GetEnumerator();
			while (itemEnumerator.MoveNext())
			{
				object item = itemEnumerator.Current;
				result.Add(itemType.Create(item));
			}
			return result;
		}
		/// <summary>
		/// Mirrors Create but loads each item with the context and path; array and hash set items
		/// are loaded with extend false, list items with extend true.
		/// </summary>
		public override object Load(object context, string path, object input, bool extend)
		{
			if (input == null || input.GetType() == type)
			{
				return input;
			}
			if (!(input is IEnumerable))
			{
				throw new ArgumentException("input.Type != RestCollectionType", "input");
			}
			if (type.IsArray)
			{
				IList list = (IList)input;
				IList array = (IList)Activator.CreateInstance(type, new object[]
				{
					list.Count
				});
				for (int i = 0; i < list.Count; i++)
				{
					array[i] = this.itemType.Load(context, path, list[i], false);
				}
				return array;
			}
			if (type == typeof(HashSet<string>))
			{
				HashSet<string> hashSet = (HashSet<string>)Activator.CreateInstance(typeof(HashSet<string>), new object[0]);
				IEnumerator enumerator = (input as IEnumerable).GetEnumerator();
				while (enumerator.MoveNext())
				{
					object current = enumerator.Current;
					hashSet.Add(itemType.Load(context, path, current, false)?.ToString());
				}
				return hashSet;
			}
			Type fullType = typeof(IList).IsAssignableFrom(type) ? type : typeof(List<>).MakeGenericType(new Type[]
			{
				itemType.NativeType
			});
			IList result = (IList)Activator.CreateInstance(fullType);
			IEnumerator itemEnumerator = (input as IEnumerable).GetEnumerator();
			while (itemEnumerator.MoveNext())
			{
				object obj = itemEnumerator.Current;
				object itemValue = this.itemType.Load(context, path, obj, true);
				result.Add(itemValue);
			}
			return result;
		}
		/// <summary>
		/// Returns null here, so a plain collection offers no operations; it is virtual so subtypes
		/// can supply lookup by name and parameters.
		/// </summary>
		internal virtual RestOperationType FindOperation(string name, IEnumerable<KeyValuePair<string, object>> parameters)
		{
			return null;
		}
	}
}
