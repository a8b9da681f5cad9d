/*
 * Adds a JSON settings object to a credential. The settings are saved in the row's Settings text
 * on every commit and parsed back by Initialize. RequireUsername is derived, not stored: it is
 * true when the username pattern contains the "[username]" placeholder. New objects skip
 * Initialize until their first successful commit.
 */
namespace Galdezo.Server.BLL {

    using LQ = Galdezo.Server.DAL.Credential;

    using Galdezo.DAL;
    using Galdezo.Json;
    using Galdezo.Rest;
    using Galdezo.Server.DAL;

    using global::System;

    public class CredentialTemplate : Credential {

        [Json.JsonObject( MemberSerialization = MemberSerialization.OptOut )]
        public class Config {
            public CredentialVerify verify;
        }

        private Config config = new Config();

        private Boolean requireUsername;
        [RestProperty]
        public Boolean RequireUsername { get { return requireUsername; } private set { requireUsername = value; } }

        [RestProperty]
        public CredentialVerify Verify {
            get { return config.verify; }
            set { config.verify = value; }
        }

        /// <summary>
        /// Type 1 is the index that Credentials.FromData maps to CredentialTemplate, so the row
        /// loads back as this class.
        /// </summary>
        public CredentialTemplate() : base( new LQ {
            Type = 1
        } ) {
        }

        internal CredentialTemplate( LQ c ) : base( c ) {
            // A new object has no saved settings yet, so the default Config stays and
            // RequireUsername stays false until the first commit.
            if(c.ObjectState == DataObjectState.New)
                return;

            Initialize();
        }

        protected void Initialize() {
            // An empty or null Settings string gives a default Config, for example for rows
            // without settings.
            if(String.IsNullOrEmpty( data.Settings ))
                config = new Config();
            else
                config = JsonSerializer.FromString<Config>( data.Settings, System.Contract );

            // The match ignores case: "svc-[UserName]" gives true and "svc-admin" gives false.
            requireUsername = data.Username.ToLower().Contains( "[username]" );
        }

        protected internal override void InternalCommit( EnvironmentContext context, DataObjectState state ) {
            if(!Authorized( context, state == DataObjectState.New ? "credential.add" : "credential.modify" ))
                throw new RestAccessDeniedException();

            LQ t = data;
            // Settings is serialized before the base commit so the row is written with the current
            // config.
            t.Settings = JsonSerializer.ToString( config, System.Contract );

            base.InternalCommit( context, state );
            // After a first add, Initialize re-reads the settings just written and works out
            // RequireUsername; later modifies leave the fields as they are.
            if(state != DataObjectState.New)
                return;

            Initialize();
        }

    }

}
