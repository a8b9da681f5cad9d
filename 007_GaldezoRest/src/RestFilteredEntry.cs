/*
 * Wraps another entry and hides every property whose name is in the filter, while sharing the
 * wrapped entry's type and resource.
 */
using Galdezo.Rest.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Rest {
	/// <summary>
	/// Represents a <see cref="RestEntry"/> that has been filtered to
	/// exclude certain properties.
	/// </summary>
	public sealed class RestFilteredEntry : RestEntry {

		private readonly RestEntry entry;
    private readonly ICollection<string> filter;

		public override IEnumerable<RestProperty> Properties 
			=> GetProperties(RestPropertyAccessFlags.Read);

		internal RestFilteredEntry(RestEntry entry, ICollection<string> filter) 
			: base(entry.Type, entry.Resource) {
			this.entry = entry;
      this.filter = filter;
		}

    /// <summary>
    /// This constructor builds a case-insensitive set, so filtering "Password" also hides
    /// "password". The other constructor keeps the caller's collection and its comparison as given.
    /// </summary>
    internal RestFilteredEntry(RestEntry entry, params string[] filter)
      : this(entry, new HashSet<string>(filter, StringComparer.OrdinalIgnoreCase)) {
    }

		public override IEnumerable<RestProperty> GetProperties(RestPropertyAccessFlags flags) {
			foreach (var p in entry.GetProperties(flags))
				if (!filter.Contains(p.Name))
					yield return p;
		}

		/// <summary>
		/// A filtered name reads as null, and setting a filtered name is ignored without any error.
		/// </summary>
		public override RestProperty this[string name] { 
			get => !filter.Contains(name) ? entry[name] : null;
			set {
				if (!filter.Contains(name))
					entry[name] = value;
			}
		}
  }
}
