/*
 * Turns a stored credential into a REST resource for a workspace action. The password is encrypted
 * under the zone ID and the workspace token's SessionID, after noise is prepended to it. Both
 * constructors require environment.Token to be an AccessTokenWorkspace; otherwise the cast yields
 * null and reading SessionID throws.
 */
using System;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class ActionCredential
    {
        [RestProperty] public Guid ID { get; internal set; }
        [RestProperty] public CredentialState State { get; internal set; }
        [RestProperty] public bool RequireUsername { get; internal set; }

        [RestProperty] public string Username { get; internal set; }
        [RestProperty] public string Password { get; internal set; }

        public ActionCredential(EnvironmentContext environment, CredentialStatic credential)
        {
            // A static credential is always reported as Available and never asks for a username.
            ID = credential.ID;
            Username = credential.Username;
            State = CredentialState.Available;
            RequireUsername = false;
            Password = Encryption.Encrypt(environment.Zone.ID, Encryption.GenerateNoise(8) + credential.GetPassword(), (environment.Token as AccessTokenWorkspace).SessionID);
        }

        public ActionCredential(EnvironmentContext environment, WorkspaceCredential credential)
        {
            ID = credential.ID;
            // An unconfigured workspace credential gets no password. The client sees Required, and
            // RequireUsername says whether it must supply the username.
            State = credential.IsConfigured ? CredentialState.Available : CredentialState.Required;

            if (State == CredentialState.Available)
            {
                Username = credential.GetUserName(environment.User);
                Password = Encryption.Encrypt(environment.Zone.ID, Encryption.GenerateNoise(8) + credential.GetPassword(), (environment.Token as AccessTokenWorkspace).SessionID);
            }
            else
            {
                Username = credential.RequireUsername ? credential.CustomUsername : credential.GetUserName(environment.User);
                RequireUsername = credential.RequireUsername;
            }
        }
    }
}
