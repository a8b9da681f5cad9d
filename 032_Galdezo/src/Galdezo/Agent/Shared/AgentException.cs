/*
 * A remote RPC exception for agent failures. Every constructor except the RpcError one passes
 * error code -20000. Code and ResumeAction are kept as entries in the inherited data dictionary
 * instead of in fields, so they travel with the error data. When an entry is missing, the getters
 * fall back to UnexpectedError and Throw.
 */
using System;
using Galdezo.Json.Rpc;

namespace Galdezo.Agent.Shared
{
	[Serializable]
	public sealed class AgentException : RpcRemoteException
	{
		public AgentErrorCode Code
		{
			// Convert.ToInt32 reads the stored value whether it is the enum itself or a number
			// that came back from deserialization.
			get => data.TryGetValue(TextResolver.ResolveText("", 61271), out var v) ? (AgentErrorCode)Convert.ToInt32(v) : AgentErrorCode.UnexpectedError;
			set => data[TextResolver.ResolveText("", 59805)] = value;
		}

		public ResumeAction ResumeAction
		{
			get => data.TryGetValue(TextResolver.ResolveText("", 62418), out var v) ? (ResumeAction)Convert.ToInt32(v) : ResumeAction.Throw;
			set => data[TextResolver.ResolveText("", 63269)] = value;
		}

		public AgentException(string message) : base(-20000, message) { }

		public AgentException(AgentErrorCode code, string message) : base(-20000, message) => Code = code;

		public AgentException(string message, Exception innerException) : base(-20000, message, innerException) { }

		public AgentException(AgentErrorCode code, string message, Exception innerException) : base(-20000, message, innerException) => Code = code;

		/// <summary>
		/// The message is formatted with string.Format before the base call, so a brace that does
		/// not match the arguments throws FormatException.
		/// </summary>
		public AgentException(string format, params object[] args) : this(string.Format(format, args)) { }

		public AgentException(AgentErrorCode code, string format, params object[] args) : this(code, string.Format(format, args)) { }

		public AgentException(RpcError error) : base(error) { }
	}
}
