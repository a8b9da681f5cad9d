/*
 * Holds one zone record as a Guid-keyed data object whose properties only read and write private
 * fields, with no checks. The parameterless constructor starts a New record with a fresh
 * sequential Guid, while the Guid constructor wraps an existing id as ReadOnly.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL {
	public class Zone : DataObject<Guid> {
		private Guid parent;
		public Guid Parent {
			get {
				return this.parent;
			}
			set {
				this.parent = value;
			}
		}

		private string name;
		public string Name {
			get {
				return this.name;
			}
			set {
				this.name = value;
			}
		}

		private bool enabled;
		public bool Enabled {
			get {
				return this.enabled;
			}
			set {
				this.enabled = value;
			}
		}

		private bool primary;
		public bool Primary {
			get {
				return this.primary;
			}
			set {
				this.primary = value;
			}
		}

		/// <summary>
		/// Nullable, so a zone can have no certificate id at all.
		/// </summary>
		private Guid? certificate;
		public Guid? Certificate {
			get {
				return this.certificate;
			}
			set {
				this.certificate = value;
			}
		}

		private string virtualHost;
		public string VirtualHost {
			get {
				return this.virtualHost;
			}
			set {
				this.virtualHost = value;
			}
		}

		/// <summary>
		/// The getter returns the stored array itself, so changes made through it alter this
		/// object's data.
		/// </summary>
		private byte[] license;
		public byte[] License {
			get {
				return this.license;
			}
			set {
				this.license = value;
			}
		}

		private byte[] secret;
		public byte[] Secret {
			get {
				return this.secret;
			}
			set {
				this.secret = value;
			}
		}

		private string description;
		public string Description {
			get {
				return this.description;
			}
			set {
				this.description = value;
			}
		}

		private string settings;
		public string Settings {
			get {
				return this.settings;
			}
			set {
				this.settings = value;
			}
		}

		public Zone() : base(DataObjectState.New, SequentialGuid.NewGuid()){
		}

		/// <summary>
		/// Only state and id go to the base, so every field starts at its default.
		/// </summary>
		public Zone(Guid id) : base(DataObjectState.ReadOnly, id){
		}
	}
}
