using System;
using System.Linq;

namespace Galdezo.JSON.RPC
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    class RpcError
    {
        [JsonProperty(Name = "code", Required = true)]                    public RpcErrorCode Code             { get; private set; }
        [JsonProperty(Name = "message", Required = true)]                 public String Message                { get; private set; }
        [JsonProperty(Name = "data", Required = true)]                    public Object Data                   { get; private set; }

        public RpcError() { }
        internal RpcError(Exception exception) 
        {
            // convert generic .NET exceptions to RPC-specific internal exceptions
            if (exception.GetType().IsSubclassOf(typeof(RpcException)))
                Code = (exception as RpcException).Code;
            else
                Code = RpcErrorCode.InternalError;

            Message = exception.Message;
        }
    }

    #region Exceptions

    public abstract class RpcException : Exception
    {
        RpcErrorCode _rpcCode;
        public RpcErrorCode Code { get { return _rpcCode; } private set { _rpcCode = value;  } }

        internal RpcException(RpcErrorCode code, String message) : base(message)
        {
            Code = code;
        }

        internal RpcException(RpcErrorCode code, String message, Exception inner) : base(message, inner)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Received JSON-data could not be parsed by the server
    /// </summary>
    public class RpcParseErrorException : RpcException
    {
        internal RpcParseErrorException(String message) : base(RpcErrorCode.ParseError, message) { }
        internal RpcParseErrorException(String message, Exception inner) : base(RpcErrorCode.ParseError, message, inner) { }
    }

    /// <summary>
    /// Received JSON-data was not a valid RPC-request
    /// </summary>
    public class RpcInvalidRequestException : RpcException
    {
        internal RpcInvalidRequestException(String message) : base(RpcErrorCode.InvalidRequest, message) { }
    }

    /// <summary>
    /// An incoming RPC-call asked for a method which was not found on the server
    /// </summary>
    public class RpcMethodNotFoundException : RpcException
    {
        internal RpcMethodNotFoundException(String methodName) : base(RpcErrorCode.MethodNotFound, String.Format("Method '{0}' was not found", methodName)) { }
    }

    /// <summary>
    /// The invoked RPC-method was called with invalid method arguments
    /// </summary>
    public class RpcInvalidParameterException : RpcException
    {
        internal RpcInvalidParameterException(String parameterName) : base(RpcErrorCode.InvalidParams, String.Format("Invalid argument given for parameter '{0}'", parameterName)) { }
    }

    /// <summary>
    /// The RPC-server encountered an unhandled exception while invoking a method
    /// </summary>
    public class RpcInternalErrorException : RpcException
    {
        internal RpcInternalErrorException(String message) : base(RpcErrorCode.InternalError, message) { }
        internal RpcInternalErrorException(String message, Exception inner) : base(RpcErrorCode.InternalError, message, inner) { }
    }

    /// <summary>
    /// No response was received from the server within the timeout-period
    /// </summary>
    public class RpcTimeoutException : RpcException
    {
        internal RpcTimeoutException(String message) : base(RpcErrorCode.Timeout, message) { }
    }


    /// <summary>
    /// Received an RPC-error from the server
    /// </summary>
    public class RpcRemoteException : RpcException
    {
        internal RpcRemoteException(RpcError error) : base(error.Code, error.Message) { }
    }

    /// <summary>
    /// Was unable to read or write from a broken or non-existent remote connection
    /// </summary>
    public class RpcDisconnectedException : RpcException
    {
        internal RpcDisconnectedException() : base(RpcErrorCode.Timeout, "Connection has been disconnected") { }
    }

    #endregion Exceptions
}
