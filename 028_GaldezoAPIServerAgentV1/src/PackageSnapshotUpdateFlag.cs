using System;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
/// <summary>Flags indicating package snapshot update states.</summary>
[Flags]
public enum PackageSnapshotUpdateFlag
{
	/// <summary>No flags set.</summary>
	None = 0,

	/// <summary>True if updated</summary>
	Updated = 1,

	/// <summary>True if archived</summary>
	Archive = 2
}
}
