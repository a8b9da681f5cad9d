using System;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
/// <summary>Flags indicating refresh states.</summary>
[Flags]
public enum RefreshFlags : long
{
	/// <summary>No flags set.</summary>
	None = 0,

	/// <summary>True if triggers needs to be reprocessed on device</summary>
	DeviceTriggers = 1 << 0,

	/// <summary>True if collections needs to be reprocessed on device</summary>
	DeviceCollections = 1 << 1,

	/// <summary>True if variables needs to be reprocessed on device</summary>
	DeviceVariables = 1 << 2,

	/// <summary>True if device register should be called on device</summary>
	DeviceRegister = 1 << 4,

	/// <summary>True if deployments needs to be reprocessed on device</summary>
	DeviceDeployments = 1 << 5,

	/// <summary>True if credentials needs to be reprocessed on device</summary>
	DeviceCredentials = 1 << 6,

	/// <summary>True if events should be sampled on the device</summary>
	DeviceEvents = 1 << 7,

	/// <summary>True if triggers needs to be refreshed in user sessions</summary>
	UserTriggers = 1 << 8,

	/// <summary>True if packages need to be refreshed in user sessions</summary>
	UserPackages = 1 << 9,

	/// <summary>True if sessions needs to be reprocessed on device</summary>
	UserSessions = 1 << 10,

	/// <summary>True if credentials needs to be refreshed in user sessions</summary>
	UserCredentials = 1 << 11,

	/// <summary>True if variables needs to be refreshed in user sessions</summary>
	UserVariables = 1 << 12,

	/// <summary>True if teams needs to be refreshed in user sessions</summary>
	UserTeams = 1 << 13,

	/// <summary>True if settings needs to be refreshed in user sessions</summary>
	UserSettings = 1 << 14,

	/// <summary>True if device inventory should be sampled on the device.</summary>
	DeviceInventory = 1 << 16,

	/// <summary>True if agent register should be called on device</summary>
	AgentRegister = 1 << 17,

	/// <summary>True if device settings should be sampled on the device.</summary>
	DeviceSettings = 1 << 18,

	/// <summary>True if we should discard content tokens</summary>
	DeviceContentToken = 1 << 19,

	/// <summary>True if we should discard device token</summary>
	DeviceToken = 1 << 20,

	/// <summary>True if a tasks should be sampled on the device.</summary>
	DeviceTasks = 1 << 21,

	/// <summary>The parts of a zone refresh the agent asks for; each is one bit above the device and user flags.</summary>
	Static = 1L << 22,
	DynamicInfo = 1L << 23,
	VolatileInfo = 1L << 24,
	Registration = 1L << 25,
	Workspace = 1L << 26,
	WorkspaceState = 1L << 27,
	WorkspaceResources = 1L << 28,
	WorkspacePackages = 1L << 29,
	Resources = 1L << 30,
	ResourcesExtended = 1L << 31,
	Packages = 1L << 32,
	PackagesExtended = 1L << 33,
	Policies = 1L << 34,
	Events = 1L << 35,
	Variables = 1L << 36,
	Credentials = 1L << 37,
	Triggers = 1L << 38,
	Settings = 1L << 39,
	Deployments = 1L << 40,
	DeploymentState = 1L << 41,
	ExecutionRestrictions = 1L << 42,
	Failures = 1L << 43,
	FailuresHistory = 1L << 44,
	ItemReferences = 1L << 45,
	TeamReferences = 1L << 46
}
}
