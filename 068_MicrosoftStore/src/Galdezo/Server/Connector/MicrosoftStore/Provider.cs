/*
 * Connects the catalogue to the Microsoft Store: search results and app details fetched through a
 * lazily created StoreClient are turned into Resource entries for listing and lookup, and into a
 * Package for installation. Initialize must store the Config before any member touches Client,
 * since the client is built from its locale, market, platform and media type. List rejects short
 * searches, wraps the results in a QueryView and hands them to ToResources, which prefetches icons
 * in parallel before mapping. Create resolves the app's update category to store packages and lets
 * StoreAppBuilder add architecture filters, actions and images.
 */
using Galdezo;
using Galdezo.Common;
using Galdezo.Json;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace Galdezo.Server.Connector.MicrosoftStore
{
    public sealed class Provider : ConnectorPull<Provider.Config>
    {
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class Config
        {
            /// <summary>
            /// Required in the JSON configuration; passed with the market to StoreClient when the
            /// client is first built.
            /// </summary>
            [JsonProperty(Required = true)]
            public string storeLocale = "en-gb";

            [JsonProperty(Required = true)]
            public string storeMarket = "GB";

            [JsonProperty]
            public List<string> storePlatform;

            /// <summary>
            /// Also decides the Type of every resource and package through ContainerType.
            /// </summary>
            [JsonProperty]
            public string storeMediaType;
        }

        private Config config;

        /// <summary>
        /// PNG bytes of the bundled logo, built once in the static constructor and used whenever no
        /// cached icon is returned for an app.
        /// </summary>
        private static readonly byte[] defaultIcon;

        /// <summary>
        /// Serialization settings for the search QueryView: camel-case member names and dates as
        /// Unix epoch values.
        /// </summary>
        private static readonly JsonObjectContract searchContract;

        private StoreClient client;

        internal StoreClient Client
        {
            get
            {
                // Built on first use from the current config, so Initialize must have run before;
                // a config passed to a later Initialize call does not reach an existing client.
                return client ?? (client = new StoreClient(config.storeLocale, config.storeMarket, config.storePlatform, config.storeMediaType));
            }
        }

        public override bool UseQuery
        {
            get
            {
                return true;
            }
        }

        public override FeatureFlags Features
        {
            get
            {
                return
                    FeatureFlags.IsPull |
                    FeatureFlags.NotifySync;
            }
        }

        static Provider()
        {
            searchContract = new JsonObjectContract
            {
                DateTimeFormat = DateTimeFormat.UnixEpoch,
                NameConversion = JsonNameConverter.CamelBack
            };

            using (MemoryStream stream = new MemoryStream())
            {
                Resources.LogoImage.Save(stream, ImageFormat.Png);

                stream.Position = 0;

                defaultIcon = stream.ToArray();
            }
        }

        protected override void Initialize(Config config)
        {
            this.config = config;
        }

        /// <summary>
        /// Maps the configured media type case-insensitively: "UWP" or "uap" give "AppX", "MSI" or
        /// "exe" give "Legacy", and null or any other value gives "unknown".
        /// </summary>
        private string ContainerType(string value)
        {
            switch (value?.ToLower())
            {
                case "uap":
                case "uwp":
                    return "AppX";

                case "msi":
                case "exe":
                    return "Legacy";
            }

            return "unknown";
        }

        /// <summary>
        /// Joins the package id and version id on separate lines and passes that text to
        /// CreateVersion, so a change in either yields a new version value.
        /// </summary>
        private string Version(AppBase app)
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine(app.Id);
            builder.AppendLine(app.VersionId);

            return base.CreateVersion(builder.ToString());
        }

        private Resource ToResource(AppBase app)
        {
            // Takes the icon from GetCachedBytes and falls back to the default logo when that
            // returns null; ToResources calls Prefetch first for this reason.
            Resource resource = new Resource(app.Id)
            {
                Name = app.Name,
                Icon = Client.GetCachedBytes(app.IconUrl) ?? defaultIcon,
                Type = ContainerType(config.storeMediaType),
                Version = new ResourceVersion(Version(app))
            };

            // Missing store values become "<unknown>" or "0", so each resource carries all three
            // properties.
            resource.Properties["Publisher"] = app.Publisher ?? "<unknown>";
            resource.Properties["AverageRating"] = app.AverageRating ?? "0";
            resource.Properties["RatingsCount"] = app.RatingsCount ?? "0";

            // Only search results carry a rank; resources built from app details have no
            // SearchRank property.
            if (app is AppSearchResult searchResult)
            {
                resource.Properties["SearchRank"] = searchResult.SearchRank;
            }

            return resource;
        }

        private List<Resource> ToResources(IEnumerable<AppBase> apps)
        {
            // Prefetches icons with at most eight parallel workers, trying each one up to three
            // times and ignoring every failure, so one bad icon URL cannot stop the listing.
            apps
                .AsParallel()
                .WithDegreeOfParallelism(8)
                .ForAll((app) =>
                {
                    for (int i = 3; i > 0; i--)
                    {
                        try
                        {
                            Client.Prefetch(app.IconUrl);

                            break;
                        }
                        catch
                        {
                        }
                    }
                });

            List<Resource> resources = new List<Resource>();

            // Mapping starts only after all prefetching has finished and keeps the order in which
            // the apps are enumerated.
            foreach (AppBase app in apps)
            {
                resources.Add(ToResource(app));
            }

            return resources;
        }

        public override Package Create(ConnectorContext context, string id, IEnumerable<Setting> settings)
        {
            // The detailed record is needed here because only it carries fulfillment data,
            // description, website and images.
            AppDetailed app = Client.GetAppDetail(id);

            // The category id links the app to its store package entries; without it there is
            // nothing to install.
            string productCategory = app.FulfillmentData?.WuCategoryId;

            if (string.IsNullOrEmpty(productCategory))
            {
                throw new Exception("Cannot find product category id!");
            }

            IReadOnlyList<StorePackage> pFD = StoreCatalog.GetPackages(productCategory);

            if ((pFD == null) || (pFD.Count == 0))
            {
                throw new Exception("Cannot find product fulfillment details!");
            }

            StoreAppBuilder packageBuilder = new StoreAppBuilder(app, pFD);

            try
            {
                if (packageBuilder.SupportByArchitecture.Count == 0)
                {
                    throw new Exception("No valid update found for that package!");
                }

                // The version's display name comes from the first package returned, while its
                // value is built from the app id and version id.
                PackageVersion version = new PackageVersion(Version(app), null)
                {
                    Name = pFD[0].Version.ToString()
                };

                packageBuilder.AddArchitectureFilters(version);
                packageBuilder.AddPackageActions(version);

                // Strips every CRLF from the description and then turns each remaining LF into
                // CRLF, so "a\r\nb\nc" becomes "ab\r\nc".
                Package package = new Package(app.Id, app.Name, ContainerType(config.storeMediaType))
                {
                    Icon = Client.GetCachedBytes(app.IconUrl) ?? defaultIcon,
                    Description = app.Description?.Replace("\r\n", string.Empty).Replace("\n", "\r\n"),
                    DisplayName = null,
                    Enabled = true,
                    Offline = true,
                    Web = false,
                    Version = version,
                    Website = app.AppWebsiteUrl,
                    Excerpt = app.Description?.Excerpt(250)
                };

                packageBuilder.AddImages(package, app);

                return package;
            }
            catch
            {
                // On any failure Cleanup(true) runs before the rethrow, and the finally block then
                // also calls Cleanup(false); on success only Cleanup(false) runs.
                packageBuilder.Cleanup(true);

                throw;
            }
            finally
            {
                packageBuilder.Cleanup(false);
            }
        }

        public override Resource Get(ConnectorContext context, string id)
        {
            // Tries the search result first and falls back to the detail lookup when it returns
            // null.
            AppBase app = Client.GetSearchResult(id);

            if (app == null)
            {
                app = Client.GetAppDetail(id);
            }

            return ToResource(app);
        }

        public override ResultSet List(ConnectorContext context, int skip, int top, QueryFilters filters, IEnumerable<string> search, IList<QuerySort> sorting)
        {
            // Sums the lengths of the search terms, stopping once past two; a null or empty
            // search, or terms totalling two characters or fewer such as "a" and "b", returns an
            // empty result without calling the store.
            int value = 0;

            foreach (string s in search ?? Array.Empty<string>())
            {
                if ((value += s.Length) > 2)
                {
                    break;
                }
            }

            if (value <= 2)
            {
                return new ResultSet();
            }

            QueryView<AppSearchResult> result = new QueryView<AppSearchResult>(searchContract)
            {
                Skip = skip,
                Take = top,
                Filters = filters,
                Sorting = sorting
            };

            // Sorting by AverageRating uses a number built from RatingsCount: "12K" gives 12000,
            // "3M" gives 3000000, "450" gives 450, and blank or unparsable text such as "1.5K"
            // gives -1.
            result.AddSortOverride("AverageRating", (k, v) =>
            {
                if (string.IsNullOrWhiteSpace(v?.RatingsCount))
                {
                    return -1L;
                }

                if (v.RatingsCount.EndsWith("K", StringComparison.OrdinalIgnoreCase) && long.TryParse(v.RatingsCount.Substring(0, v.RatingsCount.Length - 1), out long parsedValue))
                {
                    return parsedValue * 1000;
                }

                if (v.RatingsCount.EndsWith("M", StringComparison.OrdinalIgnoreCase) && long.TryParse(v.RatingsCount.Substring(0, v.RatingsCount.Length - 1), out parsedValue))
                {
                    return parsedValue * 1000000;
                }

                if (long.TryParse(v.RatingsCount, out parsedValue))
                {
                    return parsedValue;
                }

                return -1L;
            });

            foreach (AppSearchResult app in Client.SearchApps(search))
            {
                result.Add(app);
            }

            // The total comes from the view's TotalCount, while the resources come from
            // enumerating the view through ToResources.
            return new ResultSet(result.TotalCount, ToResources(result));
        }
    }
}
