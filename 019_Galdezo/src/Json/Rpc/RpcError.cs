using System;
using System.Collections.Generic;

namespace Galdezo.Json.Rpc
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public sealed class RpcError
	{
		/// <summary>
		/// The error code.
		/// </summary>
		[JsonProperty(Name = "code", Required = true)]
		public int Code { get; private set; }

		/// <summary>
		/// A brief message representing the error.
		/// </summary>
		[JsonProperty(Name = "message", Required = true)]
		public string Message { get; private set; }

		/// <summary>
		/// Additional information that contains more details about the error.
		/// </summary>
		[JsonProperty(Name = "data", Ignore = IgnoreCondition.IfDefaultValue)]
		public Dictionary<string, object> Data { get; private set; }

		public RpcError()
		{
			// Required for (de)serialization.
		}

		internal RpcError(Exception exception)
		{
			if (exception is RpcException rpcException)
			{
				this.Code = rpcException.Code;
				if (((Exception) rpcException).Data is IDictionary<string, object> data &&
				    data.Count > 0)
				{
					this.Data = new Dictionary<string, object>(data);
				}
			}
			else
			{
				this.Code = -32603;
			}

			this.Message = exception.Message;
		}
	}
}
