/*
 * Groups Action objects with settings they share for the JSON exchange, and each member's Ignore
 * setting decides which direction it travels.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ActionSet
    {
        /// <summary>
        /// id and type are skipped when writing, so they are only filled in when a set is read.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
        public Guid id;
        [JsonProperty(Ignore = IgnoreCondition.WhenWriting)]
        public ActionSetType type;
        /// <summary>
        /// name, collection and filters are skipped when reading, so they are only sent.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.WhenReading)]
        public string name;
        [JsonProperty(Ignore = IgnoreCondition.WhenReading)]
        public string collection;
        [JsonProperty(Ignore = IgnoreCondition.WhenReading)]
        public Filters filters;
        [JsonProperty]
        public bool ignoreError;
        [JsonProperty]
        public bool singleAction;
        [JsonProperty]
        public ActionSetFrequency frequency;
        [JsonProperty]
        public List<EntityAttribute> attributes;
        /// <summary>
        /// Starts as an empty list so actions can be added to a new set without a null check.
        /// </summary>
        [JsonProperty]
        public List<Action> actions = new List<Action>();
    }
}
