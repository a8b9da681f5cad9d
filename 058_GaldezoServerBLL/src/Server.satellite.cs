/*
 * Models a server record of type 2 that holds a Keychain of cluster options and drives a remote
 * peer over an RPC channel. The keychain's secret is kept in the record's Secret field as Base64
 * text, encrypted with the record's Parent and the system ID, and InternalCommit writes it there
 * when it is still missing. The system update methods and ConnectionTest each get a client from
 * Rpc.ServerChannel for this server and forward one call, staging first sending the package
 * stream.
 */
using System;
using System.Text;
using System.Net;

using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.BLL.Rpc;
using Galdezo.Server.Connector;
using System.IO;

namespace Galdezo.Server.BLL
{
    public class ServerSatellite : Server
    {
        private readonly Keychain options;

        internal Keychain ClusterOptions
        {
            get
            {
                return options;
            }
        }

        /// <summary>
        /// Builds a fresh record of type 2 straight from raw keychain bytes; the encrypted Secret
        /// is only produced on first commit.
        /// </summary>
        internal ServerSatellite(byte[] c) : base(new DAL.Server() { Type = 2 })
        {
            options = new Keychain(c);
        }

        public ServerSatellite(Galdezo.Server.DAL.Server data) : base(data)
        {
            // A record with no stored secret gets a new Keychain, which InternalCommit later
            // encrypts and stores.
            if (data.Secret == null)
                options = new Keychain();
            else
            {
                // Reverses InternalCommit: the Secret bytes are read as ASCII, decrypted with
                // Parent and the system ID, then Base64-decoded into keychain bytes.
                options = new Keychain(Convert.FromBase64String(Encryption.Decrypt(data.Parent, Encoding.ASCII.GetString(data.Secret), Database.System.ID)));
            }
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public override ServerContentSummary GetContentStatus(RestRequestContext request)
        {
            return new ServerContentSummary(Settings.GetValue<ContentSyncStatus>(EnvironmentContext.System, GaldezoSettings.ContentSyncStatus, Galdezo.Cache.CacheBehavior.Valid));
        }

        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // Only an empty Secret is filled, so once stored it is not rewritten on later commits.
            if (data.Secret == null)
                data.Secret = Encoding.ASCII.GetBytes(Encryption.Encrypt(data.Parent, Convert.ToBase64String(ClusterOptions.Secret), Database.System.ID, true));

            base.InternalCommit(context, state);
        }

        internal void SystemUpdate_Stage(SystemUpdate data)
        {
            RpcSatelliteServer client = Rpc.ServerChannel.Get(this);

            Stream stream;

            // Source order: stored content first, then the URL; with neither, staging throws
            // before anything reaches the client.
            if (data.Content != null)
                stream = data.Content.Open();
            else if (!String.IsNullOrEmpty(data.Url))
            {
                using (WebClient web = new WebClient())
                    stream = web.OpenRead(data.Url);
            }
            else
                throw new SystemException(GaldezoStrings.NoSourceSpecifiedForSystemUpdate);

            // The stream is registered under data.Name before the stage call names the same
            // package.
            client.RegsiterCacheChannel(stream, data.Name);

            // A missing hash is passed on as null instead of being converted.
            client.SystemUpdate_Stage(data.ID, data.Version.ToString(), data.Name, data.Hash != null ? ConvertBytes.FromByteArray(data.Hash) : null);
        }

        internal void SystemUpdate_Prepare(SystemUpdate data)
        {
            Rpc.ServerChannel.Get(this).SystemUpdate_Validate(data.ID, data.Version.ToString(), data.Hash != null ? ConvertBytes.FromByteArray(data.Hash) : null);
        }

        internal void SystemUpdate_Install(SystemUpdate data)
        {
            Rpc.ServerChannel.Get(this).SystemUpdate_Install(data.ID, data.Version.ToString(), data.Hash != null ? ConvertBytes.FromByteArray(data.Hash) : null);
        }

        internal void ConnectionTest()
        {
            RpcSatelliteServer client = Rpc.ServerChannel.Get(this);

            // A random GUID serves as the echo value, so only a reply to this very ping matches;
            // any other reply raises a gateway timeout error.
            string state = Guid.NewGuid().ToString();

            if (!client.Ping(state).Equals(state))
                throw new RestException(HttpStatusCode.GatewayTimeout, GaldezoStrings.NoResponseFromSatellite, GaldezoStrings.UnexpectedValue);
        }
    }
}
