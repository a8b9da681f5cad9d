/*
 * Holds the full details of one store app on top of the shared base fields; Provider.Create reads
 * its description, website, fulfillment data and images to build an installable package.
 */
using Galdezo.Server.Connector.MicrosoftStore.Api;

namespace Galdezo.Server.Connector.MicrosoftStore
{
    public sealed class AppDetailed : AppBase
    {
        public string Description
        {
            get;
            set;
        }

        public string Type
        {
            get;
            set;
        }

        public FulfillmentData FulfillmentData
        {
            get;
            set;
        }

        public string AppWebsiteUrl
        {
            get;
            set;
        }

        public ImageResponse[] Images
        {
            get;
            set;
        }

        public string PackageFamilyName
        {
            get;
            set;
        }
    }
}
