/*
 * Describes a contact record read from the server and a collection wrapper that fetches contacts
 * under a parent resource path. Contact maps each property to the REST payload through attributes,
 * and its protected setters leave callers only reading the values the client fills in. Contacts is
 * built with a shared RestClient and a parent path, appends "/contacts" once, and then sends its
 * get and list requests to URLs built from that base.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;

namespace Galdezo.API.Server.V3
{
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Contact")]
    public class Contact : Entity<string>
    {
        [RestProperty]
        public string Name { get; protected set; }
        [RestProperty]
        public EntityType Type { get; protected set; }
        [RestProperty]
        public string DisplayName { get; protected set; }
        [RestProperty]
        public string JobTitle { get; protected set; }
        [RestProperty]
        public string Description { get; protected set; }
        [RestProperty]
        public string Department { get; protected set; }
        [RestProperty]
        public string Company { get; protected set; }
        [RestProperty]
        public string Street { get; protected set; }
        [RestProperty]
        public string PostalCode { get; protected set; }
        [RestProperty]
        public string City { get; protected set; }
        [RestProperty]
        public string Country { get; protected set; }
        [RestProperty]
        public string Mail { get; protected set; }
        [RestProperty]
        public string Telephone { get; protected set; }
        [RestProperty]
        public string Mobile { get; protected set; }
        [RestProperty]
        public string Fax { get; protected set; }
    }

    public class Contacts
    {
        private readonly RestClient client;
        private readonly string path;

        internal Contacts(RestClient client, string path)
        {
            this.client = client;
            // The segment is appended once here, so every request below starts from the same base;
            // for a parent path "/x" the calls target "/x/contacts".
            this.path = path + "/contacts";
        }

        public Contact Get(string id)
        {
            // The string id is escaped before joining so reserved characters stay inside one path
            // segment, e.g. "a/b" becomes "a%2Fb"; a null id makes Uri.EscapeDataString throw
            // ArgumentNullException.
            return client.Get<Contact>(path + "/" + Uri.EscapeDataString(id));
        }
        public IEnumerable<Contact> List()
        {
            return client.List<Contact>(path);
        }

        public IEnumerable<Contact> List(IDictionary<string, object> parameters)
        {
            // The parameters are turned into the request URL by ConstructPath, and the list call
            // then uses that combined path.
            return client.List<Contact>(client.ConstructPath(path, parameters));
        }
    }
}
