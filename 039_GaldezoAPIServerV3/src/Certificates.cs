/*
 * Collection wrapper for the endpoints under baseURI + "/certificates". Besides Get, List, Patch
 * and Delete on "{base}/{id}", it offers two action calls: creating a self-signed certificate from
 * a parameter dictionary, and exporting a certificate as a Stream. This class has no Create
 * method, so CreateSelfSigned is its way to add a certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	public class Certificates
	{
		readonly RestClient client;
		readonly string baseURI;

		internal Certificates(RestClient client, string baseURI)
		{
			this.client = client;
			this.baseURI = baseURI + "/certificates";
		}

		public Certificate CreateSelfSigned(Dictionary<string, object> parameters)
		{
			return client.Action<Certificate>(baseURI + "/createSelfSigned", parameters);
		}

		public Stream Export(Guid id, Dictionary<string, object> parameters)
		{
			// The export result is typed as a Stream, and the parameters are handed to the action
			// call as given.
			return client.Action<Stream>(baseURI + "/" + id.ToString() + "/export", parameters);
		}

		public Certificate Get(Guid id)
		{
			return client.Get<Certificate>(baseURI + "/" + id.ToString());
		}

		public IEnumerable<Certificate> List()
		{
			return client.List<Certificate>(baseURI);
		}

		public IEnumerable<Certificate> List(IDictionary<string, object> parameters)
		{
			return client.List<Certificate>(client.ConstructPath(baseURI, parameters));
		}

		public Certificate Patch(Certificate data, HashSet<string> changes)
		{
			return Patch(data.ID, data, changes);
		}

		public Certificate Patch(Guid id, Certificate data, HashSet<string> changes)
		{
			return client.Patch<Certificate>(baseURI + "/" + id.ToString(), data, changes.ToArray());
		}

		public void Delete(Guid id)
		{
			client.Delete(baseURI + "/" + id.ToString());
		}
	}
}
