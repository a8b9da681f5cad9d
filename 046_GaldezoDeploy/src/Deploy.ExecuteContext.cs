/*
 * State for one execution run. It holds the optional web actions and a nesting counter for each
 * package id. IncreaseExecuteDepth and DecreaseExecuteDepth are meant to be called in pairs around
 * a nested package run, which stops recursion after 10 levels.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Deploy
{
    public class ExecuteActionResult
    {
        public WebActions WebActions;
        public object Result;
    }

    [JsonObject]
    public class ExecuteContext
    {
        public static int MaxExecuteDepth { get; } = 10;

        [JsonProperty]
        public WebActions WebActions { get; set; }

        [JsonProperty]
        public Dictionary<Guid, int> ExecuteDepths = new Dictionary<Guid, int>(1);

        public ExecuteContext()
        {
        }

        public ExecuteContext(List<string> webActions)
        {
            // A null or empty list leaves WebActions null, not an empty wrapper.
            WebActions = (webActions?.Count > 0) ? new WebActions(webActions) : null;
        }

        /// <summary>
        /// The first call for a package stores 1. Each later call adds one until the stored value
        /// reaches 10. The eleventh nested call then returns false and leaves the counter
        /// unchanged.
        /// </summary>
        public bool IncreaseExecuteDepth(Guid packageId)
        {
            int value;
            if (ExecuteDepths.TryGetValue(packageId, out value))
            {
                if (value >= MaxExecuteDepth)
                    return false;
            }
            else
            {
                value = 0;
            }
            ExecuteDepths[packageId] = value + 1;
            return true;
        }

        /// <summary>
        /// An unknown package is ignored; entries that fall back to zero stay in the dictionary and
        /// are not removed.
        /// </summary>
        public void DecreaseExecuteDepth(Guid packageId)
        {
            int value;
            if (!ExecuteDepths.TryGetValue(packageId, out value))
                return;

            ExecuteDepths[packageId] = value - 1;
        }
    }
}
