/*
 * Maps directory user JSON onto User, and Users wraps ADClient calls that fetch one user, a user's
 * manager or photo, page through all users or a delta feed, and list a user's groups. Every
 * request builds its URL from client.Resource, passes it to client.SendRequest with the expected
 * result type, and casts the result back. The paging methods are lazy iterators: a request is sent
 * only when the caller enumerates that far, and each page's nextLink becomes the next URL. Single
 * lookups turn a Request_ResourceNotFound error into null and rethrow other ODataExceptions. Delta
 * stores the final deltaLink in the caller's DeltaContext so a later call resumes from it.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galdezo.Azure
{
    /// <remarks>
    /// <see href="https://developer.microsoft.com/en-us/graph/docs/api-reference/v1.0/resources/user"/>
    /// <see href="https://azure.microsoft.com/en-us/documentation/articles/active-directory-graph-api/"/>
    /// </remarks>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class User : DirectoryObject
    {
        /// <summary>
        /// With opt-in serialization only attributed members are mapped, and the C# names differ
        /// from the wire names, e.g. accountEnabled is read into Enabled.
        /// </summary>
        [JsonProperty(Name = "accountEnabled")]
        public bool Enabled { get; set; }

        [JsonProperty(Name = "userPrincipalName")]
        public string UPN { get; set; }

        [JsonProperty(Name = "displayName")]
        public string DisplayName { get; set; }

        [JsonProperty(Name = "jobTitle")]
        public string JobTitle { get; set; }

        [JsonProperty(Name = "department")]
        public string Department { get; set; }

        [JsonProperty(Name = "streetAddress")]
        public string Street { get; set; }

        [JsonProperty(Name = "postalCode")]
        public string PostalCode { get; set; }

        [JsonProperty(Name = "city")]
        public string City { get; set; }

        [JsonProperty(Name = "country")]
        public string Country { get; set; }

        [JsonProperty(Name = "mail")]
        public string Mail { get; set; }

        [JsonProperty(Name = "mobilePhone")]
        public string Mobile { get; set; }

        [JsonProperty(Name = "businessPhones")]
        public string[] Phones { get; set; }

        [JsonProperty(Name = "@removed")]
        public Removed Removed { get; internal set; }
    }

    /// <summary>
    /// AD Users
    /// </summary>
    public class Users
    {
        /// <summary>
        /// Users... properties
        /// </summary>
        internal static readonly string SelectFields = "accountEnabled,displayName,jobTitle,department,userPrincipalName,streetAddress,mail,dirSyncEnabled,lastDirSyncTime,otherMails,physicalDeliveryOfficeName,postalCode,city,country,mailboxSettings,ageGroup,businessPhones,consentProvidedForMinor,deviceEnrollmentLimit,employeeId,employeeType,identities,imAddresses,isResourceAccount,legalAgeGroupClassification,mobilePhone,onPremisesDistinguishedName,onPremisesDomainName,onPremisesExtensionAttributes,onPremisesImmutableId,onPremisesLastSyncDateTime,onPremisesSAMAccountName,onPremisesSecurityIdentifier,onPremisesSyncEnabled,onPremisesUserPrincipalName,passwordPolicies,passwordProfile,provisionedPlans,proxyAddresses,showInAddressList,provisioningErrors,assignedLicenses,assignedPlans,usageLocation,preferredLanguage,signInNames";

        /// <summary>
        /// <see href="https://msdn.microsoft.com/en-us/library/azure/ad/graph/api/entity-and-complex-type-reference#userentity"/>
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        class UserList : ADClient.ODataResult
        {
            /// <summary>
            /// users
            /// </summary>
            [JsonProperty(Name = "value")]
            internal List<User> Users = new List<User>();
            /// <summary>
            /// deltaLink
            /// </summary>
            [JsonProperty(Name ="@odata.deltaLink")]
            internal string deltaLink;
            /// <summary>
            /// nextLink
            /// </summary>
            [JsonProperty(Name = "@odata.nextLink")]
            internal string nextLink;
        }

        /// <summary>
        /// One page of a memberOf response: the groups plus an optional nextLink, with no deltaLink
        /// since this feed is not a delta query.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        class MemberOfList : ADClient.ODataResult
        {
            /// <summary>
            /// groups
            /// </summary>
            [JsonProperty(Name = "value")]
            internal List<Group> Groups = new List<Group>();
            /// <summary>
            /// nextLink
            /// </summary>
            [JsonProperty(Name = "@odata.nextLink")]
            internal string nextLink;
        }

        /// <summary>
        /// One page of getMemberGroups output, which is a list of group object IDs rather than full
        /// group objects.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        class IDList
        {
            /// <summary>
            /// ids
            /// </summary>
            [JsonProperty(Name = "value")]
            internal List<Guid> IDs = new List<Guid>();
            /// <summary>
            /// nextLink
            /// </summary>
            [JsonProperty(Name = "@odata.nextLink")]
            internal string nextLink;
        }

        /// <summary>
        /// Request body posted to getMemberGroups; it serializes to a single securityEnabledOnly
        /// flag.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        class getMemberGroups
        {
            [JsonProperty(Name = "securityEnabledOnly")]
            internal bool SecurityEnabled { get; set; }
        }

        /// <summary>
        /// AD client
        /// </summary>
        readonly ADClient client;
        /// <summary>
        /// Users constructor
        /// </summary>
        /// <param name="client">client</param>
        internal Users (ADClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Returns the user's manager, or null when the service reports that no manager resource
        /// exists.
        /// </summary>
        public User Manager(Guid objectId) 
        {
            try
            {
                return (User)client.SendRequest(client.Resource + "users/" + objectId.ToString() + "/manager", typeof(User), null, null, 0);
            }
            catch (ODataException e)
            {
                if (e.Code.Equals("Request_ResourceNotFound", StringComparison.OrdinalIgnoreCase))
                    return null;
                throw;
            }
        }

        public User Get (Guid objectId)
        {
            try
            {
                // The $select list asks for the fields named in SelectFields; User properties for
                // fields the response lacks keep their defaults.
                return (User)client.SendRequest(client.Resource + "users/" + objectId.ToString() + "?$select=" + SelectFields, typeof(User), null, null, 0);
            }
            catch (ODataException e)
            {
                if (e.Code.Equals("Request_ResourceNotFound", StringComparison.OrdinalIgnoreCase))
                    return null;
                throw;
            }
        }

        public User Get (string upn)
        {
            try
            {
                return (User)client.SendRequest(client.Resource + "users/" + Uri.EscapeDataString(upn)  + "?$select=" + SelectFields, typeof(User), null, null, 0);
            }
            catch (ODataException e)
            {
                if (e.Code.Equals("Request_ResourceNotFound", StringComparison.OrdinalIgnoreCase))
                    return null;
                throw;
            }
        }

        public Byte[] Photo (Guid objectId)
        {
            // The $value segment requests the raw photo bytes, asked for here as a Stream.
            Stream stream = (Stream)client.SendRequest(client.Resource + "users/" + objectId.ToString()+ "/photo/$value", typeof(Stream), null, null, 0);
            if (stream == null)
                return null;
            // ToArray copies the whole buffered content into a new byte array.
            return (stream as MemoryStream).ToArray();
        }

        /// <summary>
        /// Lists all users
        /// </summary>
        /// <returns>List users</returns>
        public IEnumerable<User> List ()
        {
            // Only the first URL is built here; later pages use the nextLink returned by the
            // service.
            string nextLink = client.Resource + "users?$select=" + SelectFields;

            while (true)
            {
                var result = (UserList)client.SendRequest(nextLink, typeof(UserList), null, null, 0);
                // A null or empty page ends the enumeration even if the service would have
                // supplied a nextLink.
                if (result == null || result.Users == null || result.Users.Count == 0)
                    yield break;
                foreach (var user in result.Users)
                    yield return user;
                if (result.nextLink == null)
                    yield break;
                nextLink = result.nextLink;
            }
        }

        public IEnumerable<User> Delta (DeltaContext context)
        {
            // A stored token is used as the complete request URL; without one a fresh delta round
            // starts from the users/delta endpoint.
            string nextLink = (context.DeltaToken != null) ? context.DeltaToken : client.Resource + "users/delta?$select=" + SelectFields;

            while (true)
            {
                var result = (UserList)client.SendRequest(nextLink, typeof(UserList), null, null, 0);
                // Unlike List, an empty page does not stop the loop, because a delta page can have
                // no users yet still carry a nextLink or deltaLink.
                if (result == null || result.Users == null)
                    yield break;
                foreach (var user in result.Users)
                    yield return user;
                if (result.deltaLink != null)
                {
                    // The token is saved only when enumeration reaches the final page, so a caller
                    // that stops early keeps the old token and sees the same changes again next
                    // time.
                    context.DeltaToken = result.deltaLink;
                    yield break;
                }
                if (result.nextLink == null)
                    yield break;
                nextLink = result.nextLink;
            }
        }

        /// <summary>
        /// Gets the groups of which a user is a member
        /// </summary>
        /// <returns>List groups</returns>
        public IEnumerable<Group> MemberOf(Guid id)
        {
            // Groups.QuerySuffix is joined to the format string before formatting, so it applies
            // to the first request only; later pages use nextLink as returned.
            string nextLink = client.Resource + string.Format("/{0}/memberOf" + Groups.QuerySuffix, id);

            while (nextLink != null)
            {
                var result = (MemberOfList)client.SendRequest(nextLink, typeof(MemberOfList), null, null, 0);
                if (result == null || result.Groups == null || result.Groups.Count == 0)
                    yield break;
                foreach (var groups in result.Groups)
                {
                    // When the client is set to security-enabled only, other groups are skipped
                    // without ending the page.
                    if (!groups.SecurityEnabled && client.SecurityEnabledOnly)
                        continue;
                    yield return groups;
                }
                // A missing nextLink sets this to null, which ends the loop.
                nextLink = result.nextLink;
            }
        }

        public IEnumerable<Guid> Memberships(Guid objectId)
        {
            string nextLink = client.Resource + "users/" + objectId.ToString() + "/getMemberGroups";

            while (nextLink != null)
            {
                IDList result = null;
                try
                {
                    // getMemberGroups is posted with securityEnabledOnly set to true, so the IDs
                    // returned are those of security groups.
                    result = (IDList)client.SendRequest(nextLink, typeof(IDList), new getMemberGroups { SecurityEnabled = true }, null, 0);
                }
                catch (ODataException e)
                {
                    // A not-found error is swallowed and leaves result null, so a missing user
                    // yields an empty sequence instead of an exception.
                    if (!e.Code.Equals("Request_ResourceNotFound", StringComparison.OrdinalIgnoreCase))
                        throw;
                }
                // Null or empty output ends the enumeration, which also covers the not-found case
                // above.
                if (result == null || result.IDs == null || result.IDs.Count == 0)
                    yield break;
                foreach (var id in result.IDs)
                   yield return id;
                nextLink = result.nextLink;
            }
        }
    }
}
