using Galdezo.Json;
using System;
using System.Net;

namespace Galdezo.Deploy
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Credential
    {
        [JsonProperty]
        public Guid ID { get; set; }

        [JsonProperty]
        public string Name { get; set; }

        [JsonProperty]
        public string Domain { get; set; }

        [JsonProperty]
        public string UserName { get; set; }

        [JsonProperty]
        public bool RequireUserName { get; set; }

        [JsonProperty]
        public string CustomUserName { get; set; }

        [JsonProperty]
        public string Password { get; set; }

        /// <summary>
        /// Joins the parts again; with no domain it returns just the user name.
        /// </summary>
        public string Identity
        {
            get
            {
                if (Domain == null)
                    return UserName;
                else
                    return Domain + @"\" + UserName;
            }
        }

        /// <summary>
        /// Splits at the first backslash, so "CORP\alice" gives Domain "CORP" and UserName "alice",
        /// and "alice" leaves Domain null. A leading backslash, as in "\alice", gives an empty
        /// Domain, and Identity then returns "\alice". RequireUserName and CustomUserName are not
        /// set here.
        /// </summary>
        public Credential(Guid id, string username, string password, string name)
        {
            var i = username != null ? username.IndexOf('\\') : -1;

            this.ID = id;
            this.Name = name;
            if (i != -1)
            {
                this.Domain = username.Substring(0, i);
                this.UserName = username.Substring(i + 1);
            }
            else
            {
                this.UserName = username;
            }
            this.Password = password;
        }

        /// <summary>
        /// The domain is passed only when present, matching the two NetworkCredential constructors.
        /// </summary>
        public NetworkCredential ToNetworkCredential()
        {
            if (Domain == null)
                return new NetworkCredential(UserName, Password);
            else
                return new NetworkCredential(UserName, Password, Domain);
        }
    }
}
