/*
 * Tracks a client's sessions by id, each with an optional expiry, and derives a combined
 * NotOnOrAfter that every change recomputes. SetSession and RemoveSession both call Update, which
 * prunes expired entries, and IsValid runs it again before judging the combined expiry.
 */
using System;
using System.Collections.Generic;
using Galdezo.Server.BLL;
using Galdezo.Logger;

using Galdezo.Json;

namespace Galdezo.Server.IdentityProvider.OAuth2
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    class ClientSession
    {
        /// <summary>The start of the session data key of a client's sessions (provider and client ids follow).</summary>
        internal static readonly string SessionObjectName = StringDecoder.Decode("", 62396);

        public Guid Id { get; set; }
        public DateTime? NotOnOrAfter { get; set; }

        /// <summary>
        /// A null value means the session has no expiry.
        /// </summary>
        public Dictionary<string, DateTime?> Sessions { get; set; } = new Dictionary<string, DateTime?>();

        public void SetSession(string id, DateTime? notOnOrAfter = null)
        {
            Sessions[id] = notOnOrAfter;
            Update();
        }

        public void RemoveSession(string id)
        {
            Sessions.Remove(id);
            Update();
        }

        /// <summary>
        /// NotOnOrAfter ends as the latest future expiry, or null once any session has none.
        /// Entries already past are removed afterwards, since the dictionary cannot change during
        /// enumeration. For example, expiries at 10:00 and 12:00 with the time now 09:00 give
        /// 12:00, while adding a null entry gives null.
        /// </summary>
        public void Update()
        {
            List<string> remove = new List<string>();
            bool nonNotOnOrAfter;

            NotOnOrAfter = null;

            nonNotOnOrAfter = false;

            foreach (KeyValuePair<string, DateTime?> pair in Sessions)
            {
                DateTime? value = pair.Value;
                if (value.HasValue)
                {
                    DateTime time = value.Value;
                    if (time.CompareTo(DateTime.UtcNow) < 0)
                    {
                        remove.Add(pair.Key);
                    }
                    else if (!nonNotOnOrAfter)
                    {
                        if (NotOnOrAfter.HasValue && time.CompareTo(NotOnOrAfter.Value) <= 0)
                        {
                            continue;
                        }
                        NotOnOrAfter = pair.Value;
                    }
                }
                else
                {
                    NotOnOrAfter = null;
                    nonNotOnOrAfter = true;
                }
            }

            foreach (string key in remove)
            {
                Sessions.Remove(key);
            }
        }

        
        [JsonProperty(Ignore = IgnoreCondition.Always)]
        public bool IsValid
        {
            get
            {
                // The empty check runs before Update.
                if (Sessions.Count == 0)
                {
                    return false;
                }

                Update();

                // A null combined expiry counts as valid; otherwise it must still lie ahead of the
                // current UTC time.
                return !NotOnOrAfter.HasValue || NotOnOrAfter.Value.CompareTo(DateTime.UtcNow) > 0;
            }
        }
    }
}
