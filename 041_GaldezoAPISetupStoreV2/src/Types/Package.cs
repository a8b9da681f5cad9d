using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Package object in the sytem.
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class Package {

		#region Properties
		/// <summary>
		/// Top level package ID
		/// </summary>
		[JsonProperty]
		public Guid packageId;


		/// <summary>
		/// Version ID
		/// </summary>
		[JsonProperty ( Name = "version" )]
		public Guid versionId;


		/// <summary>
		/// Package version
		/// </summary>
		[JsonProperty ( Name = "versionName" )]
		public string version;


		/// <summary>
		/// Type
		/// </summary>
		[JsonProperty]
		public string type;


		/// <summary>
		/// Icon item ID
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Guid? icon;


		/// <summary>
		/// Media content
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Content iconContent;


		/// <summary>
		/// Name
		/// </summary>
		[JsonProperty]
		public string name;


		/// <summary>
		/// Display name 
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string displayName;


		/// <summary>
		/// Excerpt
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string excerpt;


		/// <summary>
		/// Description
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string description;


		/// <summary>
		/// Website
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public string website;

		/// <summary>
		/// Featured
		/// </summary>
		[JsonProperty]
		public bool featured;


		/// <summary>
		/// Enabled
		/// </summary>
		[JsonProperty]
		public bool enabled = true;


		/// <summary>
		/// Available offline
		/// </summary>
		[JsonProperty]
		public bool offline = true;


		/// <summary>
		/// Attributes
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<EntityAttribute> attributes;


		/// <summary>
		/// Variables
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public VariableSet variables;


		/// <summary>
		/// Filters
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public Filters filters;


		/// <summary>
		/// Dependencies
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<PackageDependency> dependencies;


		/// <summary>
		/// Distribute package set
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public ActionSet distribute;


		/// <summary>
		/// Install package set
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public ActionSet install;


		/// <summary>
		/// Launch package set
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public ActionSet launch;


		/// <summary>
		/// Repair package set
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public ActionSet repair;


		/// <summary>
		/// Uninstall package set
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public ActionSet uninstall;


		/// <summary>
		/// Action sets
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<ActionSet> actionSets;


		/// <summary>
		/// Shortcuts
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<Shortcut> shortcuts;


		/// <summary>
		/// Media content
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<Media> media;


		/// <summary>
		/// Categories
		/// </summary>
		[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
		public List<PackageCategory> categories;
		#endregion Properties
	}
}
