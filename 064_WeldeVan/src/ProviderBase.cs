using Galdezo.Server.Connector;
using Galdezo.Server.Connector.WeldeVan;
using Galdezo.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

/// <summary>
/// Provides access to the Workspace API, to be implemented per supported Workspace API version.
/// </summary>
internal abstract class ProviderBase {
	/// <summary>
	/// Provides the configuration associated with this client.
	/// </summary>
	protected readonly Provider.Config config;

	/// <summary>
	/// Provides access to the calling Provider to access helper methods only publicly available in the provider class.
	/// </summary>
	protected readonly Provider provider;

	/// <summary>
	/// Gets the package associated with the given <paramref name="id" /> from Workspace.
	/// </summary>
	/// <param name="context">A <see cref="ConnectorContext" /> instance that identifies the user on whose behalf the method is invoked.</param>
	/// <param name="id">A GUID that identifies the package that is to be retrieved.</param>
	/// <returns>Returns a <see cref="Package" /> instance that describes the requested package.</returns>
	internal abstract Package CreatePackage(ConnectorContext context, string id);

	/// <summary>
	/// Gets the individual resource associated with the given <paramref name="id" /> from Workspace.
	/// </summary>
	/// <param name="context">A <see cref="ConnectorContext" /> instance that identifies the user on whose behalf the method is invoked.</param>
	/// <param name="id">A GUID that identifies the resource that is to be retrieved.</param>
	/// <returns>Returns a <see cref="Resource" /> instance that describes the requested resource.</returns>
	internal abstract Resource GetResource(ConnectorContext context, string id);

	/// <summary>
	/// Gets the file stream for the <paramref name="context" /> and <paramref name="id" /> from Workspace.
	/// </summary>
	/// <param name="context">A <see cref="ConnectorContext" /> instance that identifies the user on whose behalf the method is invoked.</param>
	/// <param name="id">A GUID that identifies the content that is to be retrieved.</param>
	/// <returns>Returns a <see cref="Stream" /> instance that provides the requested content.</returns>
	internal abstract Stream OpenStream(ConnectorContext context, string id);

	/// <summary>
	/// Gets the resources associated with the given <paramref name="context" /> from Workspace based on the <paramref name="filters" /> and <paramref name="search" />.
	/// </summary>
	/// <param name="context">A <see cref="ConnectorContext" /> instance that identifies the user on whose behalf the method is invoked.</param>
	/// <param name="skip">An <see cref="integer" /> that indicates the amount of matching resources in the result set to be skipped.</param>
	/// <param name="top">An <see cref="integer" /> that indicates the amount of matching resources to return in the result set.</param>
	/// <param name="filters">A set of <see cref="QueryFilters" /> associated with the query.</param>
	/// <param name="search">A enumerable of <see cref="String" /> instances that describe the search terms the result set should match.</param>
	/// <param name="sorting">An <see cref="IList" /> of <see cref="QuerySort" /> instances that associate a property with a sort direction.</param>
	/// <param name="itemsCount">An out <see cref="Integer" /> that is assigned the total number of matching resources available.</param>
	/// <returns>Returns a <see cref="IEnumerable" /> instance containing all matching <see cref="Resource" /> instances.</returns>
	internal abstract IEnumerable<Resource> ListResources(ConnectorContext context, int skip, int top, QueryFilters filters, IEnumerable<string> search, IList<QuerySort> sorting, out int itemsCount);

	/// <summary>
	/// Gets the categories that match with the given connector source.
	/// </summary>
	/// <param name="context">A <see cref="ConnectorContext" /> instance that identifies the user on whose behalf the method is invoked.</param>
	/// <returns>Returns a <see cref="IEnumerable" /> instance containing all matching <see cref="Category" /> instances.</returns>
	internal abstract IEnumerable<Category> LoadCategories(ConnectorContext context);

	/// <summary>
	/// Gets the tags that match with the given connector source.
	/// </summary>
	/// <param name="context">A <see cref="ConnectorContext" /> instance that identifies the user on whose behalf the method is invoked.</param>
	/// <returns>Returns a <see cref="IEnumerable" /> instance containing all matching <see cref="Tag" /> instances.</returns>
	internal abstract IEnumerable<Tag> LoadTags(ConnectorContext context);
	
	/// <summary>
	/// Protected constructor method which is called by all implementing Providers.
	/// </summary>
	/// <param name="provider">A <see cref="Provider" /> instance that is calling the constructor.</param>
	protected ProviderBase(Provider provider) {
		this.provider = provider;
		config = provider.ProviderConfig;
	}
	/// <summary>
	/// Pulls the version information to determine the correct implementation to return based on the targeted Workspace API version.
	/// </summary>
	/// <param name="provider">A <see cref="Provider" /> instance that is calling the method.</param>
	/// <returns>A <see cref="ProviderBase" /> instance depending on the targeted Workspace API version, or null if it is not supported.</returns>
	internal static ProviderBase DetectBackend(Provider provider) {
		var newUri = new Uri(provider.ProviderConfig.url, "api/server2/version/");

		HttpWebRequest request = (HttpWebRequest)WebRequest.Create(newUri);
		request.Method = "GET";
		request.Accept = "application/json";
		request.ContentType = "application/json";
		request.AutomaticDecompression = DecompressionMethods.GZip;
		request.AllowAutoRedirect = true;
		request.ContentLength = 0;

		using(HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
			var versionResponse = JsonSerializer.FromStream<Galdezo.API.Server.V2.Version.Response>(response.GetResponseStream());
			if(versionResponse?.api != null && versionResponse.api.major > 2) {
				return new WorkspaceConnector(provider);
			}
		}

		return null;
	}
}
