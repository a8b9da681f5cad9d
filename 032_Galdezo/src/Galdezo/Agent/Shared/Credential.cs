/*
 * Holds a login for JSON storage, splitting a backslash-qualified user name into domain and user
 * parts. It can rebuild the combined identity or produce a NetworkCredential.
 */
using System;
using System.Net;
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class Credential
    {
        /// <summary>
        /// Only the first backslash splits: "dom\bob" gives Domain "dom" and UserName "bob", and
        /// "a\b\c" gives Domain "a" and UserName "b\c". A null username yields index -1, so
        /// UserName stays null and Domain stays null.
        /// </summary>
        public Credential(Guid id, string username, string password, string name)
        {
            // Find index of \
            var index = username?.IndexOf('\\') ?? -1;

            ID = id;
            Name = name;

            // Split username if contains domain
            if (index != -1)
            {
                Domain = username.Substring(0, index);
                UserName = username.Substring(index + 1);
            }
            else
            {
                UserName = username;
            }

            Password = password;
        }

        [JsonProperty] public Guid ID { get; set; }

        [JsonProperty] public string Name { set; get; }

        [JsonProperty] public string Domain { get; set; }

        [JsonProperty] public string UserName { get; set; }

        /// <summary>
        /// RequireUserName and CustomUserName are not set by the constructor and start as false and
        /// null.
        /// </summary>
        [JsonProperty] public bool RequireUserName { get; set; }

        [JsonProperty] public string CustomUserName { get; set; }

        [JsonProperty] public string Password { get; set; }

        /// <summary>
        /// Reverses the constructor's split, so "dom\bob" round-trips. With no domain, only the
        /// bare user name is returned.
        /// </summary>
        public string Identity => Domain == null ? UserName : Domain + "\\" + UserName;

        public NetworkCredential ToNetworkCredential()
        {
            // The three-argument overload is used only when a domain was parsed or set.
            return Domain == null ? new NetworkCredential(UserName, Password) : new NetworkCredential(UserName, Password, Domain);
        }
    }
}
