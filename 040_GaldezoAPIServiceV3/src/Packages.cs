/*
 * Wraps an ApiClient to read packages from the v3 REST endpoints. Packages can be fetched by id,
 * exported with retries over a list of query values, or listed with optional parameters and a
 * count.
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.API.Service.V3
{
    public class Packages
    {
        /// <summary>
        /// Export sends one request per entry, in order, each as the applyUserAgent query value.
        /// </summary>
        private static readonly string[] USER_AGENTS = new string[] { "", "", "", "", "", "" };

        private readonly ApiClient m_client;
        internal Packages(ApiClient client) { m_client = client; }
        
        public Package Get(Guid id)
        {
            return m_client.Get<Package>("/v3/packages/" + id + "");
        }
        
        public Package Export(Guid id)
        {
        	// A RestException on any attempt but the last moves on to the next entry, and the last
        	// attempt rethrows it.
        	for (var i = 0; i < USER_AGENTS.Length; i++)
        	{
		        try
		        {
        			string relativePath = string.Format("/v3/packages/{0}/export", id) + "?applyUserAgent=" + USER_AGENTS[i];
		            return m_client.Get<Package>(relativePath);
		        }
		        catch (RestException)
		        {
		            if (i == USER_AGENTS.Length - 1)
		            {
		                // here we have finished the loop and still have no suceess
		                throw;
		            }
		        }
        	}
        
            // Reached only when the array is empty.
            return null;
        }
        
        public IEnumerable<Package> List(out int count, IDictionary<string,object> parameters = null)
        {
	        string relativePath = m_client.ConstructPath("/v3/packages", parameters);
            return m_client.List<Package>(relativePath, out count);
        }
    }
}
