/*
 * Answers settings requests by resolving the settings for the caller's zone and contexts, keeping
 * only a fixed set of setting IDs and writing the matches as JSON id/value pairs. GetSettings uses
 * the zone's own settings when there are no contexts. Otherwise it builds an ordered ID chain of
 * the contexts, then the zone, then the system database, and caches the resulting Settings in a
 * shared dictionary keyed by that chain. HandleRequest first passes the CORS check and answers one
 * fixed method with a bare OK. On any exception it writes an OAuth2 error with status 500, and it
 * closes the response in every case.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.OAuth2;

namespace Galdezo.Server.Auth
{
    /// <summary>
    /// Handles <see cref="Settings"/> requests.
    /// </summary>
    public class Settings : BLL.RequestHandler
    {
        /// <summary>
        /// Shared by all instances; requests whose context chain matches in the same order reuse
        /// one Settings object.
        /// </summary>
        static readonly CacheDictionary<string, BLL.Settings> m_settingsCache = new CacheDictionary<string, BLL.Settings>(3600, true);

        /// <summary>
        /// Creates a new <see cref="Settings"/> request handler.
        /// </summary>
        public Settings() : base(StringDecoder.DecryptText("", 62042))
        {
        }

        /// <summary>
        /// Needs a context with a non-null Zone; HandleRequest checks the zone before calling.
        /// </summary>
        internal static IEnumerable<BLL.Setting> GetSettings(BLL.EnvironmentContext context)
        {
            BLL.Settings settings;
            BLL.Zone zone = context.Zone;
            ICollection<BLL.Context> contexts = context.Contexts;

            if (contexts.Count == 0)
            {
                settings = zone.Settings;
            }
            else
            {
                SettingsFactory factory = new SettingsFactory();
                // The two extra slots hold the zone and system database IDs after the contexts, so
                // two contexts give four entries: ctx1, ctx2, zone, system.
                factory.ContextIds = new Guid[contexts.Count + 2];
                int index = 0;

                foreach (BLL.Context ctx in contexts)
                {
                    factory.ContextIds[index++] = ctx.ID;
                }

                factory.ContextIds[index++] = zone.ID;
                factory.ContextIds[index++] = BLL.Database.System.ID;

                // A Guid's default ToString is 36 characters, so this capacity fits the key
                // exactly; four IDs give a 144-character key.
                StringBuilder key = new StringBuilder(36 * factory.ContextIds.Length);

                for (index = 0; index < factory.ContextIds.Length; index++)
                {
                    key.Append(factory.ContextIds[index].ToString());
                }

                // factory.Create builds a Settings from the ordered ID chain when the key is not
                // yet cached.
                settings = m_settingsCache.GetOrAdd(key.ToString(), new Func<BLL.Settings>(factory.Create));
            }

            // Whichever branch supplied the settings, they are listed under the system context
            // with Valid cache behavior and read access.
            return settings.List(BLL.EnvironmentContext.System, CacheBehavior.Valid, CacheAccess.Read);
        }

        /// <summary>
        /// Handles the request.
        /// </summary>
        /// <param name="httpContext">Current HttpContext instance.</param>
        /// <param name="context">Request context.</param>
        protected override void HandleRequest(WebServer.HttpContext httpContext, BLL.EnvironmentContext context)
        {
            WebServer.HttpRequest request = httpContext.Request;
            WebServer.HttpResponse response = httpContext.Response;

            try
            {
                // When the CORS check returns false the handler stops; the finally block still
                // closes the response.
                if (!HandleAuthCorsRequest(httpContext, context, StringDecoder.DecryptText("", 60613), StringDecoder.DecryptText("", 57780)))
                    return;

                // A request with this method gets a bare OK with no body, before any zone or
                // settings work.
                if (request.Method.Equals(StringDecoder.DecryptText("", 60074), StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = HttpStatusCode.OK;
                    return;
                }

                List<ItemResponse> resp = new List<ItemResponse>(32);

                using (new BLL.EnvironmentScope(BLL.EnvironmentContext.System))
                {
                    // A missing context or zone becomes an OAuth2Exception, which the catch below
                    // writes as a 500 error body.
                    if (context?.Zone is null)
                        throw new OAuth2Exception(StringDecoder.DecryptText("", 62195), StringDecoder.DecryptText("", 62636));

                    foreach (BLL.Setting setting in GetSettings(context))
                    {
                        // Only settings whose ID has one fixed prefix or equals one of four fixed
                        // IDs are sent; all others are dropped.
                        if (setting.ID.StartsWith(StringDecoder.DecryptText("", 60644))
                            || setting.ID.Equals(StringDecoder.DecryptText("", 60916))
                            || setting.ID.Equals(StringDecoder.DecryptText("", 59912))
                            || setting.ID.Equals(StringDecoder.DecryptText("", 63262))
                            || setting.ID.Equals(StringDecoder.DecryptText("", 60466)))
                        {
                            object value = setting.Value;

                            // A RestEntry value is replaced by a fixed prefix joined to the string
                            // form of one of its fields, so the entry object itself is never
                            // serialized.
                            if (value is Rest.RestEntry)
                                value = StringDecoder.DecryptText("", 60772) + (value as Rest.RestEntry)[StringDecoder.DecryptText("", 58134)].Value.ToString();

                            resp.Add(new ItemResponse {
                                id = setting.ID,
                                value = value
                            });
                        }
                    }
                }

                response.ContentType = StringDecoder.DecryptText("", 63673);
                // No status is set on success, so the response keeps the one it started with.
                JsonSerializer.ToStream(new Response { value = resp }, response.OutputStream);
            }
            catch (Exception ex)
            {
                // The exception is wrapped as an OAuth2 error and sent with status 500.
                OAuth2Error error = new OAuth2Error(ex);
                response.ContentType = StringDecoder.DecryptText("", 63673);
                response.StatusCode = HttpStatusCode.InternalServerError;
                JsonSerializer.ToStream(error, response.OutputStream);
            }
            finally
            {
                // Errors from closing are swallowed so they cannot replace the response already
                // written.
                try
                {
                    response.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// One returned setting; only fields marked with JsonProperty are serialized.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class ItemResponse
        {
            [JsonProperty]
            public string id;

            [JsonProperty]
            public object value;
        }

        /// <summary>
        /// Wraps the filtered list under a single value member.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class Response
        {
            [JsonProperty]
            public IEnumerable<ItemResponse> value;
        }

        /// <summary>
        /// Holds the ID chain so its Create method can serve as the Func passed to GetOrAdd.
        /// </summary>
        private sealed class SettingsFactory
        {
            public Guid[] ContextIds;

            internal BLL.Settings Create()
            {
                return new BLL.Settings(ContextIds, BLL.SettingPlacement.Context);
            }
        }
    }
}
