namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the attributes that link packages, snapshots and action sets to the connector they were
	/// synchronized from (the attribute's link is the connector).
	/// </summary>
	internal static class AttributeCategory
	{
		/// <summary>Links a package to its pull connector: resource id, version and media settings. <see cref="Package.Unmanage(EnvironmentContext)"/> removes it.</summary>
		internal const string PackageAttributes = "galdezo.server/managed";

		/// <summary>Links a snapshot to the resource version it was made from.</summary>
		internal const string PackageInstance = "galdezo.server/version";

		/// <summary>Marks an action set that came from the connector.</summary>
		internal const string ConnectorDescriptor = "galdezo.server/descriptor";
	}
}
