/*
 * Device configuration: its own id and zone id, content token, variables, primary context and
 * token, plus lists of triggers, deployments, credentials, contexts, settings and tasks. Every
 * list starts empty and has a private setter, so callers append to it rather than assign a new
 * one. The single-valued references are dropped from the JSON when null.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Device
	{
		[JsonProperty(Name="deviceId")]
		public Guid ID { get; set; }

		/// <summary>
		/// Parent holds the zone id under the key "zoneId".
		/// </summary>
		[JsonProperty(Name="zoneId")]
		public Guid Parent { get; set; }

		[JsonProperty(Name="contentToken", Ignore=IgnoreCondition.WhenNull)]
		public string ContentToken { get; set; }

		[JsonProperty(Name="variableSet", Ignore=IgnoreCondition.WhenNull)]
		public VariableSet Variables { get; set; }

		[JsonProperty(Name="primaryContext", Ignore=IgnoreCondition.WhenNull)]
		public Context PrimaryContext { get; set; }

		[JsonProperty(Ignore=IgnoreCondition.WhenNull)]
		public Token Token { get; set; }

		/// <summary>
		/// Triggers travel under the "events" key.
		/// </summary>
		[JsonProperty(Name="events", Ignore=IgnoreCondition.WhenEmpty)]
		public List<Trigger> Triggers { get; private set; } = new List<Trigger>();

		[JsonProperty(Name="deployments", Ignore=IgnoreCondition.WhenEmpty)]
		public List<Deployment> Deployments { get; private set; } = new List<Deployment>();

		[JsonProperty(Name="credentials", Ignore=IgnoreCondition.WhenEmpty)]
		public List<Credential> Credentials { get; private set; } = new List<Credential>();

		/// <summary>
		/// Unlike the other lists, this one has no ignore condition, so an empty contexts array is
		/// not marked to be dropped.
		/// </summary>
		[JsonProperty(Name="contexts")]
		public List<Context> Contexts { get; private set; } = new List<Context>();

		[JsonProperty(Name="settings", Ignore=IgnoreCondition.WhenEmpty)]
		public List<Setting> Settings { get; private set; } = new List<Setting>();

		[JsonProperty(Ignore=IgnoreCondition.WhenEmpty)]
		public List<Task> Tasks { get; private set; } = new List<Task>();
	}
}
