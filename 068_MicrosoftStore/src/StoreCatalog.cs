/*
 * Queries the FE3 delivery service for the packages behind one catalog query and returns them with
 * download locations. GetPackages runs three steps in order: FindPackages obtains a cookie through
 * GetCookie, posts the query and turns each usable UpdateInfo node into a StorePackage;
 * RemoveDuplicates sorts those newest first and keeps only retail AppX-type entries;
 * UpdatePackages then asks for each kept package's file location in parallel and writes it into
 * that package. Requests go through StoreClient.SendRequest with SOAP bodies from Resources
 * templates, and the class keeps no state beyond its two endpoint URIs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml;
using Galdezo.Server.Connector.MicrosoftStore;

internal sealed class StoreCatalog
{
    #region Variables

    /// <summary>
    /// Endpoint used for both the cookie request and the update search.
    /// </summary>
    private static readonly Uri ServiceUri = new Uri("https://fe3.delivery.mp.microsoft.com/ClientWebService/client.asmx");
    /// <summary>
    /// Endpoint that UpdatePackages posts its per-package file location requests to.
    /// </summary>
    private static readonly Uri DownloadUri = new Uri("http://tlu.dl.delivery.mp.microsoft.com/filestreamingservice/files/");

    #endregion

    #region Private Methods

    /// <summary>
    /// Case-insensitive name match against FE3PackageType; unmatched, empty or null text yields
    /// Unknown instead of throwing.
    /// </summary>
    private static FE3PackageType GetPackageType(string type)
    {
        return (!Enum.TryParse(type, true, out FE3PackageType output)) ? FE3PackageType.Unknown : output;
    }

    /// <summary>
    /// Get the cookie used for FE3 updating services
    /// </summary>
    /// <returns></returns>
    private static string GetCookie()
    {
        // Posts the fixed SecondaryText body with no placeholders filled.
        HttpContent httpContent = new StringContent(Resources.SecondaryText, Encoding.UTF8, "application/soap+xml");

        // A null XmlResolver keeps the parser from fetching any external resource the response
        // refers to.
        XmlDocument xmlDocument = new XmlDocument { XmlResolver = null };

        using (var streamResponse = StoreClient.SendRequest<Stream>(ServiceUri.ToString(), httpContent, -1))
        {
            xmlDocument.Load(streamResponse);
        }

        // The cookie is the text of the first EncryptedData element; a response without one
        // throws, which aborts FindPackages before the search is sent.
        XmlNodeList results = xmlDocument.GetElementsByTagName("EncryptedData");
        if (results == null || results.Count == 0)
        {
            throw new Exception("Error purchasing package");
        }

        return results[0].InnerText;
    }

    /// <summary>
    /// Update each package so the downloadUri is valid.
    /// </summary>
    /// <param name="packages"></param>
    private static void UpdatePackages(IEnumerable<StorePackage> packages)
    {
        // Handles up to four packages at once; each iteration builds its own request and document
        // and writes only its own package, so no state is shared between iterations.
        packages.AsParallel().WithDegreeOfParallelism(4).ForAll(package =>
        {
            // Fills PrimaryText with the package's ProductId and SkuId, which FindPackages set
            // from the update id and revision number.
            HttpContent httpContent = new StringContent(string.Format(Resources.PrimaryText, package.ProductId, package.SkuId), Encoding.UTF8, "application/soap+xml");

            XmlDocument xmlDocument = new XmlDocument { XmlResolver = null };

            // Up to three attempts: an HttpRequestException on the first or second attempt
            // retries, on the third it is rethrown and ForAll surfaces it wrapped in an
            // AggregateException; other exceptions are not retried.
            var tries = 3;
            while (tries > 0)
            {
                try
                {
                    // Every FileLocations child whose text is not 99 characters long overwrites
                    // DownloadUri, so the last such child wins.
                    using (var responseStream = StoreClient.SendRequest<Stream>(DownloadUri.ToString(), httpContent, -1))
                        xmlDocument.Load(responseStream);

                    // Find the element with the raw result.
                    foreach (var result in xmlDocument.GetElementsByTagName("GetExtendedUpdateInfo2Result"))
                        foreach (XmlNode item in ((XmlNode)result).ChildNodes)
                            if (item.Name == "FileLocations" && item.InnerText.Length != 99)
                                package.DownloadUri = new Uri(item.InnerText);
                    // Leaving after the first parsed response means a package whose response has
                    // no qualifying FileLocations keeps a null DownloadUri rather than being
                    // retried.
                    break;
                }
                catch (HttpRequestException)
                {
                    if (tries == 1)
                        throw;
                }

                // Reached only after a caught failure, since success breaks out first.
                tries--;
            }
        });

    }

    /// <summary>
    /// Gets file information
    /// </summary>
    /// <param name="result"></param>
    /// <returns></returns>
    private static IEnumerable<StorePackage> FindPackages(string result)
    {
        // Packages are collected in response order; nothing here removes repeats.
        var filelist = new List<StorePackage>();

        // The cookie is fetched first and placed with the caller's query text into TertiaryText,
        // so every search costs two service calls.
        HttpContent httpContent = new StringContent(string.Format(Resources.TertiaryText, GetCookie(), result), Encoding.UTF8, "application/soap+xml");

        XmlDocument xmlDocument = new XmlDocument { XmlResolver = null };

        // The response is entity-decoded as a whole before parsing, so escaped markup inside it is
        // parsed as elements that the relative paths below, such as Xml/UpdateIdentity, can
        // select.
        xmlDocument.LoadXml(global::System.Web.HttpUtility.HtmlDecode(StoreClient.SendRequest<string>(ServiceUri.ToString(), httpContent, -1)));

        var xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);

        // Only the SOAP envelope prefix is registered; the unprefixed steps in the paths match
        // elements without a namespace.
        xmlNamespaceManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");

        foreach (XmlNode updateInfoXmlNode in xmlDocument.SelectNodes("//s:Body/SyncUpdatesResponse/SyncUpdatesResult/NewUpdates/UpdateInfo", xmlNamespaceManager))
        {
            // Entries lacking an Xml child, or marked IsBundle, are skipped.
            if (updateInfoXmlNode.SelectSingleNode("Xml", xmlNamespaceManager) == null || updateInfoXmlNode.SelectSingleNode("ExtendedProperties/IsBundle", xmlNamespaceManager) != null)
                continue;

            var idXmlNode = updateInfoXmlNode.SelectSingleNode("Xml/UpdateIdentity", xmlNamespaceManager);

            if (idXmlNode == null)
                continue;

            // An UpdateIdentity missing either attribute ends the whole search with an exception.
            var updateId = idXmlNode.Attributes.GetNamedItem("UpdateID").Value;
            var revisionId = idXmlNode.Attributes.GetNamedItem("RevisionNumber").Value;

            var sizeXmlNode = updateInfoXmlNode.SelectSingleNode("Xml/Properties", xmlNamespaceManager);

            if (sizeXmlNode == null)
                continue;

            // int.Parse throws if MaxDownloadSize is not an integer or exceeds Int32.MaxValue,
            // again ending the whole search; the value is stored in Position.
            var size = int.Parse(sizeXmlNode.Attributes.GetNamedItem("MaxDownloadSize").Value);

            // The first File element's text becomes the package Title; the same text is read again
            // below into Details.
            var fileName = updateInfoXmlNode.SelectSingleNode("Xml/Files/File", xmlNamespaceManager).InnerText;

            // Defaults used when SecurityInformation or one of its attributes is absent.
            var mspackagetype = FE3PackageType.Unknown;
            var Title = string.Empty;
            var IsApplicability = false;
            var IsStoreAppropriate = false;
            Dictionary<string, object> fulfillmentData = null;

            var securityXmlNode = updateInfoXmlNode.SelectSingleNode("Xml/SecurityInformation", xmlNamespaceManager);
            if (securityXmlNode != null)
            {
                var SecurityInformation_MSPackageType = securityXmlNode.Attributes.GetNamedItem("MSPackageType");
                if (!string.IsNullOrEmpty(SecurityInformation_MSPackageType?.Value))
                {
                    mspackagetype = GetPackageType(SecurityInformation_MSPackageType.Value);
                }

                var SecurityInformation_AppxName = securityXmlNode.Attributes.GetNamedItem("AppxName");
                if (!string.IsNullOrEmpty(SecurityInformation_AppxName?.Value))
                {
                    Title = SecurityInformation_AppxName.Value;
                }

                var SecurityInformation_IsApplicability = securityXmlNode.Attributes.GetNamedItem("IsApplicability");
                if (!string.IsNullOrEmpty(SecurityInformation_IsApplicability?.Value))
                {
                    // bool.Parse accepts only true or false in any letter case and throws
                    // otherwise.
                    IsApplicability = bool.Parse(SecurityInformation_IsApplicability.Value);
                }

                // Read only when SecurityInformation exists, so entries without it get null
                // Metadata and are later dropped by RemoveDuplicates.
                var fulfillmentdataXmlNode2 = updateInfoXmlNode.SelectSingleNode("ExtendedProperties/FulfillmentData", xmlNamespaceManager);
                if (!string.IsNullOrEmpty(fulfillmentdataXmlNode2?.InnerText))
                {
                    // The dictionary is kept as Metadata, and its ApplicabilityRules entry is what
                    // RemoveDuplicates inspects.
                    fulfillmentData = Galdezo.Json.JsonSerializer.FromString<Dictionary<string, object>>(fulfillmentdataXmlNode2.InnerText);
                    // ProductFamilyName is compared after lowercasing, so WindowsStore also
                    // matches; this flag becomes SkipDependencyCheck.
                    if (fulfillmentData != null && fulfillmentData.ContainsKey("ProductFamilyName") && fulfillmentData["ProductFamilyName"].ToString().ToLower() == "windowsstore")
                    {
                        IsStoreAppropriate = true;
                    }
                }
            }

            // XAP entries are dropped here, after their attributes are read.
            if (mspackagetype == FE3PackageType.XAP)
                continue;

            var appxmetadatahash = updateInfoXmlNode.SelectSingleNode("ExtendedProperties/AppxMetadataHash", xmlNamespaceManager)?.InnerText;

            var fileDigest = updateInfoXmlNode.SelectSingleNode("Xml/Files/File", xmlNamespaceManager)?.InnerText;

            var splititem = Title?.Split('_');

            // Fewer than three parts, including an empty AppxName, skips the entry; a second part
            // that is not a valid version makes the Version constructor throw.
            if (splititem.Length < 3)
                continue;

            // Constructor arguments are the update id and revision number, stored as ProductId and
            // SkuId.
            filelist.Add(new StorePackage(updateId, revisionId)
            {
                Summary = appxmetadatahash,
                Details = fileDigest,
                PackageType = mspackagetype,
                Title = fileName,
                SkipDependencyCheck = IsStoreAppropriate,
                Position = size,
                PackageIdentity = Title,
                Version = new Version(splititem[1]),
                Name = splititem[0],
                Architecture = StoreAppBuilder.ParseArchitecture(splititem[2]),
                Metadata = fulfillmentData,
                IsEligible = IsApplicability
            });
        }
        return filelist;
    }

    /// <summary>
    /// Removes the duplicate updates. <br />
    /// If any content is flagged as store content, the list will only consist of content with that flag set. <br />
    /// Only AppX content with a retail flight ring in its applicability rules is kept.
    /// </summary>
    /// <param name="packages"></param>
    /// <returns></returns>
    private static IEnumerable<StorePackage> RemoveDuplicates(IEnumerable<StorePackage> packages)
    {
        // Order by the version
        packages = packages.OrderByDescending(p => p.Version).ToList();
        // Set when any package is marked store content, after which unmarked packages are skipped;
        // for example, with A at version 2 unmarked with ring 3 and B at version 1 marked with
        // ring 0, only B is returned.
        bool IsStoreApproriateCheck = false;

        // If at least of single package is flagged as store content, only consider those updates.
        if (packages.Count(p => p.SkipDependencyCheck) > 0)
        {
            IsStoreApproriateCheck = true;
        }

        List<StorePackage> pkg = new List<StorePackage>();

        foreach (var package in packages)
        {
            // Only AppX and None types with an ApplicabilityRules metadata entry can be kept;
            // every other package falls through and is dropped.
            if (package.PackageType == FE3PackageType.AppX || package.PackageType == FE3PackageType.None)
            {
                if (package.Metadata != null && package.Metadata.ContainsKey("ApplicabilityRules"))
                {
                    bool DCAT_Flight_Ring_Retail_Found = false;
                    if (IsStoreApproriateCheck && package.SkipDependencyCheck == false)
                        continue;

                    // A package is kept as soon as one rule has a DCAT_Flight_Ring whose text
                    // parses to 3 or 0; rules without it or with non-integer values are passed
                    // over.
                    foreach (var applicabilityRule in package.Metadata["ApplicabilityRules"] as List<Object>)
                    {
                        if ((applicabilityRule as Dictionary<string, object>).TryGetValue("DCAT_Flight_Ring", out var DCAT_Flight_Ring) && Int32.TryParse(DCAT_Flight_Ring.ToString(), out var value))
                        {
                            if ((value == 3) || (value == 0))
                            {
                                DCAT_Flight_Ring_Retail_Found = true;
                                break;
                            }
                        }
                    }
                    if (DCAT_Flight_Ring_Retail_Found == true)
                    {
                        pkg.Add(package);
                        continue;
                    }
                }
            }

            // Not AppX or no platform dependent framework.
        }

        // The result keeps the descending version order from the sort above.
        return pkg;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Gets the packages with their download locations.
    /// </summary>
    /// <param name="Url"></param>
    /// <returns></returns>
    internal static IReadOnlyList<StorePackage> GetPackages(string Url)
    {
        // Filtering happens before UpdatePackages, so location requests are sent only for kept
        // packages.
        var packages = RemoveDuplicates(FindPackages(Url)).ToList();

        // UpdatePackages fills DownloadUri in place on the same objects that are returned.
        UpdatePackages(packages);

        // Return file completion
        return packages;
    }

    #endregion

}
