/*
 * Records one task: ID, type, creation, start and completion times, progress, state and two
 * string-keyed dictionaries of settings and results.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
    /// <summary>
    /// Marked OptOut while the sibling types use OptIn; every property here still carries its own
    /// JsonProperty.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public class Task
    {
        [JsonProperty(Name = "id")]
        public Guid ID { get; set; }

        [JsonProperty(Name = "type")]
        public string Type { get; set; }

        [JsonProperty(Name = "createdAt")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Nullable, unlike CreatedAt, so an unset time is null rather than DateTime's default
        /// value.
        /// </summary>
        [JsonProperty(Name = "startedAt", Ignore = IgnoreCondition.WhenNull)]
        public DateTime? StartedAt { get; set; }

        [JsonProperty(Name = "completedAt", Ignore = IgnoreCondition.WhenNull)]
        public DateTime? CompletedAt { get; set; }

        [JsonProperty(Name = "progress")]
        public int Progress { get; set; }

        [JsonProperty(Name = "state")]
        public int State { get; set; }

        /// <summary>
        /// No initializer, so Settings and Result are null until assigned.
        /// </summary>
        [JsonProperty(Name = "settings", Ignore = IgnoreCondition.WhenEmpty)]
        public Dictionary<string, object> Settings { get; set; }

        [JsonProperty(Name = "result", Ignore = IgnoreCondition.WhenEmpty)]
        public Dictionary<string, object> Result { get; set; }
    }
}
