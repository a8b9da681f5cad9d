/*
 * Internal enums for operation outcome, connection lifecycle, severity from Debug (lowest) to
 * Critical, and combinable power-of-two access bits.
 */
using System;

namespace Galdezo.Server.BLL
{
	internal enum OperationResult
	{
		None = 0,
		Succeeded = 1,
		Failed = 2
	}

	internal enum ConnectionState
	{
		Disconnected = 0,
		Connecting = 1,
		Connected = 2,
		Disconnecting = 3
	}

	internal enum Severity
	{
		Debug = 0,
		Information = 1,
		Warning = 2,
		Error = 3,
		Critical = 4
	}

	[Flags]
	internal enum AccessFlags
	{
		Read = 1,
		Write = 2,
		Execute = 4,
		Delete = 8,
		Manage = 16
	}
}
