/*
 * An OAuth2 identity provider that keeps its registered clients and a request-metadata flag in a
 * Config object, serialized as JSON into the stored provider data. Initialize loads these settings
 * from the data and attaches the clients to this provider. Flush writes the settings back before
 * the base flush, so changes made through RequestMetadata or Clients reach the data there. Lookup
 * helpers resolve clients by key or by client_id and check their secrets. ExportMetadata serves a
 * metadata JSON document for this provider.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;

using Galdezo.Rest;
using Galdezo.OAuth2;
using Galdezo.Server.BLL;
using Galdezo.Server.DAL;
using Galdezo.Server.Auth;
using Galdezo.Json;

namespace Galdezo.Server.IdentityProvider.OAuth2
{
    public class Provider : BLL.IdentityProvider
    {

        [RestProperty(Access = RestPropertyAccessFlags.Read)]
        public override string RelativeBaseUrl => "api/v1/oauth2/" + ID + "/";

        [RestProperty()]
        public bool RequestMetadata
        {
            get => settings.requestMetadata;
            set => settings.requestMetadata = value;
        }

        [RestProperty()]
        public EmbeddedEntitySet<Guid, Client> Clients => settings.clients;

        /// <summary>
        /// Throws instead of returning null when the client set is missing or holds no client with
        /// this key.
        /// </summary>
        internal Client GetClient(Guid clientId)
        {
            EmbeddedEntitySet<Guid, Client> clients = settings.clients;
            Client client = clients?.Get(clientId);
            if (client == null) throw new OAuth2UnauthorizedClient("Not a valid client");

            return client;
        }

        /// <summary>
        /// Matches client_id case-insensitively by scanning every client. It throws rather than
        /// returning null when the id is empty, when the client set is missing, or when nothing
        /// matches.
        /// </summary>
        internal Client FindClient(string clientId)
        {

            if (clientId == null || clientId.Length == 0 || settings.clients == null)
                throw new OAuth2UnauthorizedClient("Missing client_id");

            foreach (Client client in settings.clients.List())
            {
                if (client.ClientId != null && client.ClientId.Equals(clientId, StringComparison.OrdinalIgnoreCase))
                    return client;
            }
            throw new OAuth2UnauthorizedClient("Unknown client_id");
        }
        /// <summary>
        /// A blank or whitespace secret returns the client with validSecret left false, so callers
        /// must check the flag; a non-blank secret that fails validation throws.
        /// </summary>
        internal Client ValidateClient(string clientId, string secret, out bool validSecret)
        {
            validSecret = false;

            Client client = FindClient(clientId);
            if (client == null)
                return null;

            if (string.IsNullOrWhiteSpace(secret))
                return client;

            if (!client.ValidateSecret(secret))
                throw new OAuth2UnauthorizedClient("Invalid client_secret");

            validSecret = true;

            return client;
        }

        [RestOperation(Type = RestOperationKind.Function, Format = RestOutputFormat.Raw)]
        public EndPoints.Configuration.MetadataStreamProvider ExportMetadata(RestRequestContext request)
        {
            EnvironmentContext context = request.Session as EnvironmentContext;

            if (!Authorized(context, AccessRights.Read))
                throw new RestAccessDeniedException();

            // The base URL handed to the metadata builder is the request's scheme and host
            // followed by RelativeBaseUrl, and the resulting text is wrapped as a UTF-8 stream
            // named oauth2.metadata.json.
            return new EndPoints.Configuration.MetadataStreamProvider(new MemoryStream(Encoding.UTF8.GetBytes(EndPoints.Configuration.GetMetadata(context.Zone,this,context?.Request.Url?.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) + RelativeBaseUrl))), "oauth2.metadata.json","application/json");
        }

        /// <summary>
        /// With opt-out serialization, the public members here are what gets persisted into
        /// data.Settings.
        /// </summary>
        [Json.JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class Config
        {
            public bool requestMetadata = true;
            public EmbeddedEntitySet<Guid, Client> clients = new EmbeddedEntitySet<Guid, Client>();
        }
        internal Config settings = new Config { };

        public Provider() : this(new DAL.IdentityProvider() { Type = "oauth2" })
        {

        }

        public Provider(DAL.IdentityProvider data) : base(data)
        {
        }

        protected override void Initialize()
        {

            base.Initialize();
            // Empty stored settings yield the defaults, which means metadata requests are on and
            // the client set is empty.
            if (string.IsNullOrEmpty(data.Settings))
                settings = new Config();
            else
                settings = JsonSerializer.FromString<Config>(data.Settings, contract);

            // This runs after settings are replaced, because the client set just deserialized is a
            // new object that has no parent yet.
            Clients.SetParent(this);
        }

        protected override void Flush()
        {
            data.Settings = JsonSerializer.ToString(settings, contract);
            base.Flush();
        }


        protected override void UpdateAttributes()
        {

        }
    }
}
