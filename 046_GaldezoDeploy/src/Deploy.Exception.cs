/*
 * DeployException is the deployment error sent over JSON-RPC. Every locally created instance uses
 * code -20000. It can carry a ResumeAction inside the inherited data dictionary, so the value
 * travels with the error.
 */
using System;

using Galdezo.Common;
using Galdezo.Json.Rpc;

namespace Galdezo.Deploy
{
    [Serializable]
    public class DeployException : RpcRemoteException
    {
        public ResumeAction ResumeAction
        {
            get
            {
                // A missing entry means Throw. Convert.ToInt32 also accepts numeric values of
                // other types, such as a long read back from deserialized data.
                if (!data.TryGetValue(nameof(ResumeAction), out var value))
                    return ResumeAction.Throw;
                else
                    return (ResumeAction)Convert.ToInt32(value);
            }
            set
            {
                data[nameof(ResumeAction)] = value;
            }
        }

        public DeployException(string message) : base(-20000, message) { }
        public DeployException(string message, Exception innerException) : base(-20000, message, innerException) { }
        public DeployException(string format, params object[] args) : this(String.Format(format, args)) { }

        /// <summary>
        /// Wraps an RPC error that was received, keeping its own code instead of -20000.
        /// </summary>
        public DeployException(RpcError error) : base(error) { }
    }
}
