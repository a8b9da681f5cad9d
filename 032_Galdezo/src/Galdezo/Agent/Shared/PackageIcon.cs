/*
 * JSON shape of a package icon and the places it should be pinned. Only marked properties are
 * serialized, and id and name are required. False flags and a null icon are left out.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Galdezo.Json;

namespace Galdezo.Agent.Shared;

[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
public sealed class PackageIcon
{
	[JsonProperty(Name = "id", Required = true)]
	public string ID { get; private set; }

	[JsonProperty(Name = "name", Required = true)]
	public string Name { get; set; } = null!;

	[JsonProperty(Name = "icon", Ignore = IgnoreCondition.WhenNull)]
	public string? Icon { get; set; }

	[JsonProperty(Name = "desktop", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool Desktop { get; set; }

	[JsonProperty(Name = "startMenu", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool StartMenu { get; set; }

	[JsonProperty(Name = "taskBar", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool TaskBar { get; set; }

	[JsonProperty(Name = "macDesktop", Ignore = IgnoreCondition.IfDefaultValue)]
	public bool MacDesktop { get; set; }

	/// <summary>
	/// Maps each pin target to its flag, and any other target value gives false.
	/// </summary>
	public bool PinTo(PinTarget target)
	{
		switch (target)
		{
			case PinTarget.Start:
				return StartMenu;
			case PinTarget.Taskbar:
				return TaskBar;
			case PinTarget.Desktop:
				return Desktop;
			case PinTarget.MacDesktop:
				return MacDesktop;
		}
		return false;
	}

	/// <summary>
	/// The ID is set only here because its setter is private.
	/// </summary>
	public PackageIcon(string id)
	{
		ID = id;
	}
}
