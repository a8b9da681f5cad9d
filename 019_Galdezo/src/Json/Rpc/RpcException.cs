using System;
using System.Collections.Generic;
using Galdezo.Common;

namespace Galdezo.Json.Rpc
{
	/// <summary>
	/// The base type of all JSON-RPC exceptions that can be returned by a server.
	/// </summary>
	[Serializable]
	public abstract class RpcException : GaldezoException
	{
		private static readonly Dictionary<int, string> errors = new Dictionary<int, string>
		{
			{ -1000, Strings.Rpc_ErrMsg_Timeout },
			{ -1001, Strings.Rpc_ErrMsg_Disconnected },
			{ -1002, Strings.Rpc_ErrMsg_ServiceShutdown },

			{ -32700, Strings.Rpc_ErrMsg_ParseError },
			{ -32600, Strings.Rpc_ErrMsg_InvalidRequest },
			{ -32601, Strings.Rpc_ErrMsg_NonexistentMethod }, 
			{ -32602, Strings.Rpc_ErrMsg_InvalidParameters },
			{ -32603, Strings.Rpc_ErrMsg_Internal }
		};

		private int code;

		protected readonly Dictionary<string, object> data = new Dictionary<string, object>();

		public override System.Collections.IDictionary Data => this.data;

		public int Code
		{
			get => this.code;
			private set => this.code = value;
		}

		internal static RpcException Create(Type exceptionType, RpcError error)
		{
			RpcException remoteException = null;
			if (exceptionType != null)
			{
				try
				{
					remoteException = Activator.CreateInstance(exceptionType, error) as RpcException;
				}
				catch
				{
					// Ignore.
				}
			}

			return remoteException ?? new RpcRemoteException(error);
		}

		internal RpcException(int code, string message) : base(errors.ContainsKey(code) ? errors[code] : "Unknown", message)
		{
			this.Code = code;
		}

		internal RpcException(int code, string message, Exception inner) : base(errors.ContainsKey(code) ? errors[code] : "Unknown", message, inner)
		{
			this.Code = code;
		}

		protected RpcException(RpcError error) : base(errors.ContainsKey(error.Code) ? errors[error.Code] : "Unknown", error.Message)
		{
			this.Code = error.Code;
			if (error.Data != null)
			{
				if (error.Data.Count > 0)
				{
					foreach (KeyValuePair<string, object> kvp in error.Data)
					{
						this.data.Add(kvp.Key, kvp.Value);
					}
				}
			}
		}
	}

	/// <summary>
	/// The JSON request was not well-formed and could not be parsed.
	/// </summary>
	[Serializable]
	public class RpcParseErrorException : RpcException
	{
		internal RpcParseErrorException(string message) : base(-32700, message) { }
		internal RpcParseErrorException(string message, Exception inner) : base(-32700, message, inner) { }
	}

	/// <summary>
	/// The JSON request was not a well-formed RPC request.
	/// </summary>
	[Serializable]
	public class RpcInvalidRequestException : RpcException
	{
		internal RpcInvalidRequestException(string message) : base(-32600, message) { }
	}

	/// <summary>
	/// The specified method was not found.
	/// </summary>
	[Serializable]
	public class RpcMethodNotFoundException : RpcException
	{
		internal RpcMethodNotFoundException(string method) : base(-32601, string.Format(Strings.Rpc_MethodNotFound, method)) { }
	}

	/// <summary>
	/// The number or type of parameters was incorrect.
	/// </summary>
	[Serializable]
	public class RpcInvalidParameterException : RpcException
	{
		internal RpcInvalidParameterException(string parameter) : base(-32602, string.Format(Strings.Rpc_ErrMsg_InvalidParameters, parameter)) { }
	}

	/// <summary>
	/// An unexpected error occurred inside the JSON-RPC server.
	/// </summary>
	[Serializable]
	public class RpcInternalErrorException : RpcException
	{
		internal RpcInternalErrorException(string message) : base(-32603, message) { }
		internal RpcInternalErrorException(string message, Exception inner) : base(-32603, message, inner) { }
	}

	/// <summary>
	/// The request to the server did not complete in the expected amount of time.
	/// </summary>
	[Serializable]
	public class RpcTimeoutException : RpcException
	{
		internal RpcTimeoutException(string message) : base(-1000, message) { }
	}

	[Serializable]
	public class RpcRemoteException : RpcException
	{
		protected RpcRemoteException(int code, string message) : base(code, message) { }
		protected RpcRemoteException(int code, string message, Exception innerException) : base(code, message, innerException) { }
		public RpcRemoteException(RpcError error) : base(error) { }
	}
}
