/*
 * Turns a token-endpoint HTTP request into a validated OAuth2Request that holds the client,
 * session, scopes and flags a token response is built from. OAuth2Request.FromHttpRequest collects
 * the parameters from the form body for POST or from the URL otherwise, parses grant_type and
 * passes the same collection to one of three grant-specific constructors. Each constructor checks
 * the HTTP method and its own parameters, validates the client through the provider and fills the
 * inherited properties, throwing an OAuth2 exception at the first failure. Once a constructor
 * succeeds, the factory enforces the client's rule that a matching secret is required.
 * ServerIdentity exposes a fixed GUID.
 */
using System;
using System.Collections.Specialized;
using System.Security.Cryptography;
using Galdezo.Jwt;
using Galdezo.OAuth2;
using Galdezo.Server.BLL;
using Galdezo.WebServer;

/// <summary>
/// Builds a request from an authorization code: the decrypted code supplies the client id, session,
/// default scopes, nonce and any code challenge, and the code_verifier is checked against that
/// challenge.
/// </summary>
internal class AuthorizationCodeRequest : OAuth2Request
{
    internal AuthorizationCodeRequest(Galdezo.Server.BLL.Zone zone, Galdezo.Server.IdentityProvider.OAuth2.Provider provider, Galdezo.WebServer.HttpContext HttpContext, System.Collections.Specialized.NameValueCollection QueryString)
    {
        if (!HttpContext.Request.Method.Equals("GET"))
        {
            // Galdezo.OAuth2.OAuth2InvalidRequestException from Galdezo.OAuth2
            throw new Galdezo.OAuth2.OAuth2InvalidRequestException("You can only use GET when authorization code flow");
        }

        // The code is decrypted with the zone; a missing code parameter throws before any
        // decryption is attempted.
        EncryptedAuthCode code = EncryptedAuthCode.FromEncryptedString(zone, QueryString["code"] ?? throw new Galdezo.OAuth2.OAuth2MissingParameterException("code"));

        if (!string.IsNullOrEmpty(code.Nonce))
        {
            this.State = code.Nonce;
        }

        // The client id is taken from the decrypted code rather than from the query, and
        // secretMatch is kept for the secret check FromHttpRequest makes after construction.
        this.Client = provider.ValidateClient(code.ClientId, QueryString["client_secret"], out bool secretMatch);
        this.ClientAuthenticated = secretMatch;
        // A missing or empty scope falls back to the scopes stored in the code; otherwise the
        // client parses the requested scope string.
        this.Scopes = string.IsNullOrEmpty(QueryString["scope"]) ? code.Scopes : this.Client.ParseRequestedScope(QueryString["scope"]);
        // Only the exact, case-sensitive value "true" sets SilentLogin; "True", "1" or a missing
        // parameter all give false.
        this.SilentLogin = QueryString["remember_me"]?.Equals("true") ?? false;
        this.Session = code.Session;

        // Only verify if the original authorization request has sent a code challenge
        if (!string.IsNullOrEmpty(code.CodeChallenge))
        {
            // A verifier is demanded only when the code carries a challenge; codes without one
            // skip this whole block.
            if(string.IsNullOrEmpty(QueryString["code_verifier"]))
            {
                // Galdezo.OAuth2.OAuth2MissingParameterException from Galdezo.OAuth2
                throw new Galdezo.OAuth2.OAuth2MissingParameterException("code_verifier");
            }

            string CodeVerifier = QueryString["code_verifier"];
            CodeChallengeMethod TransformType = code.CodeChallengeMethod;

            switch (TransformType)
            {
                case CodeChallengeMethod.Plain:
                    // Plain compares the verifier with the stored challenge character for
                    // character, case-sensitively.
                    if (!CodeVerifier.Equals(code.CodeChallenge))
                    {
                        // Galdezo.OAuth2.OAuth2InvalidRequestException from Galdezo.OAuth2
                        throw new Galdezo.OAuth2.OAuth2InvalidRequestException("The provided code_verifier parameter value does not match the code_challenge sent by the initial authorization request");
                    }

                    break;

                case CodeChallengeMethod.S256:

                    using (SHA256 sha256Hash = SHA256.Create())
                    {
                        // S256 hashes the ASCII bytes of the verifier with SHA-256,
                        // base64url-encodes the 32-byte digest and compares that text with the
                        // stored challenge case-sensitively.
                        if (!Base64Url.Encode(sha256Hash.ComputeHash(System.Text.Encoding.ASCII.GetBytes(CodeVerifier))).Equals(code.CodeChallenge))
                        {
                            // Galdezo.OAuth2.OAuth2InvalidRequestException from Galdezo.OAuth2
                            throw new Galdezo.OAuth2.OAuth2InvalidRequestException("The provided code_verifier parameter value does not match the code_challenge sent by the initial authorization request");
                        }
                    }

                    break;
            }
        }
    }
}

/// <summary>
/// Resource-owner password grant: authenticates the user named in the form, then creates a new
/// workspace and session for that user before validating the client.
/// </summary>
internal class PasswordGrantRequest : OAuth2Request
{
    internal PasswordGrantRequest(Galdezo.Server.BLL.Zone zone, Galdezo.Server.IdentityProvider.OAuth2.Provider provider, Galdezo.WebServer.HttpContext HttpContext, System.Collections.Specialized.NameValueCollection QueryString)
    {
        if (!HttpContext.Request.Method.Equals("POST"))
        {
            // Galdezo.OAuth2.OAuth2InvalidRequestException from Galdezo.OAuth2
            throw new Galdezo.OAuth2.OAuth2InvalidRequestException("You can only use POST when authorization code flow");
        }

        if (string.IsNullOrEmpty(QueryString["username"]))
        {
            // Galdezo.OAuth2.OAuth2MissingParameterException from Galdezo.OAuth2
            throw new Galdezo.OAuth2.OAuth2MissingParameterException("username");
        }

        if (string.IsNullOrEmpty(QueryString["password"]))
        {
            // Galdezo.OAuth2.OAuth2MissingParameterException from Galdezo.OAuth2
            throw new Galdezo.OAuth2.OAuth2MissingParameterException("password");
        }

        // Authenticate
        Galdezo.Server.BLL.User user = zone.IdentitySources.Authenticate(Galdezo.Server.BLL.AuthenticationMethod.Login, QueryString["username"], QueryString["password"]);

        // On failure the name is looked up only to record a failed-login event against a known
        // user; unknown names log nothing, and both cases throw the same message.
        if (user == null)
        {
            user = zone.IdentitySources.Find(QueryString["username"]) as Galdezo.Server.BLL.User;

            if (user != null)
            {
                zone.Events.Add(Galdezo.Server.BLL.Database.ServerID, user.ID, Galdezo.Server.BLL.EventType.UserLogin, Galdezo.Server.BLL.EventStatus.Failed);
            }


            // Galdezo.OAuth2.OAuth2AccessDenied from Galdezo.OAuth2
            throw new Galdezo.OAuth2.OAuth2AccessDenied("Incorrect username or password");
        }

        // The session is bound to this workspace, so the workspace must exist first; each
        // successful password request creates a new workspace and session pair.
        Galdezo.Server.BLL.Workspace workspace = zone.Workspaces.Create(user.ID);

        this.Session = zone.Sessions.Create(workspace, user, Galdezo.Server.BLL.EnvironmentType.Web);
        this.SilentLogin = QueryString["remember_me"]?.Equals("true") ?? false;

        if (!string.IsNullOrEmpty(QueryString["acr_values"]))
        {
            // Here State carries acr_values, whereas the code grant fills it from the code's
            // nonce.
            this.State = QueryString["acr_values"];
        }

        // A null client_id throws, but an empty string is passed on to ValidateClient.
        this.Client = provider.ValidateClient(QueryString["client_id"] ?? throw new Galdezo.OAuth2.OAuth2MissingParameterException("client_id"), QueryString["client_secret"], out bool secretMatch);
        this.Scopes = this.Client.ParseRequestedScope(QueryString["scope"]);
        this.ClientAuthenticated = secretMatch;
    }
}

/// <summary>
/// Refresh grant: decrypts the refresh token, validates the client named in the form and reuses the
/// session recorded in the token.
/// </summary>
internal class RefreshTokenRequest : OAuth2Request
{
    internal RefreshTokenRequest(Galdezo.Server.BLL.Zone zone, Galdezo.Server.IdentityProvider.OAuth2.Provider provider, Galdezo.WebServer.HttpContext HttpContext, System.Collections.Specialized.NameValueCollection QueryString)
    {
        if (!HttpContext.Request.Method.Equals("POST"))
        {
            // Galdezo.OAuth2.OAuth2InvalidRequestException from Galdezo.OAuth2
            throw new Galdezo.OAuth2.OAuth2InvalidRequestException("You can only use POST when request refresh token");
        }

        if (string.IsNullOrEmpty(QueryString["refresh_token"]))
        {
            // Galdezo.OAuth2.OAuth2MissingParameterException from Galdezo.OAuth2
            throw new Galdezo.OAuth2.OAuth2MissingParameterException("refresh_token");
        }


        EncryptedGrant refreshToken = EncryptedGrant.ParseEncryptedToken(zone, QueryString["refresh_token"]);

        this.Client = provider.ValidateClient(QueryString["client_id"] ?? throw new Galdezo.OAuth2.OAuth2MissingParameterException("client_id"), QueryString["client_secret"], out bool secretMatch);
        this.ClientAuthenticated = secretMatch;

        // The token must belong to the client making the request; the match ignores case, so "App"
        // and "app" count as the same client.
        if (!this.Client.ClientId.Equals(refreshToken.ClientId, StringComparison.OrdinalIgnoreCase))
        {
            throw new Galdezo.OAuth2.OAuth2Exception(Galdezo.OAuth2.OAuth2Exception.ERR_INVALID_GRANT, "The refresh token was issued to another client");
        }

        // Scopes come from this request's scope parameter each time, not from the refresh token.
        this.Scopes = this.Client.ParseRequestedScope(QueryString["scope"]);
        this.SilentLogin = QueryString["remember_me"]?.Equals("true") ?? false;

        if (!string.IsNullOrEmpty(QueryString["acr_values"]))
        {
            this.State = QueryString["acr_values"];
        }

        this.Session = refreshToken.Session;
    }
}

/// <summary>
/// Holds the parsed outcome shared by all grant types; the subclass constructors set the properties
/// and FromHttpRequest picks which subclass to build.
/// </summary>
internal abstract class OAuth2Request
{
    /// <summary>
    /// Assigned once in the protected constructor, so each request instance carries its own random
    /// GUID.
    /// </summary>
    private readonly System.Guid _id;
    private Galdezo.Server.IdentityProvider.OAuth2.Client _clientIdentification;
    private bool _secretMatch;
    private Galdezo.Server.BLL.Session _session;
    private string[] _requestedScope;
    private string _requestedAuthenticationMethod;
    private bool _RemeberUser;

    public System.Guid RequestId
    {
        get
        {
            return _id;
        }
    }

    public Galdezo.Server.IdentityProvider.OAuth2.Client Client
    {
        get
        {
            return _clientIdentification;
        }

        set
        {
            _clientIdentification = value;
        }
    }

    public bool ClientAuthenticated
    {
        get
        {
            return _secretMatch;
        }

        set
        {
            _secretMatch = value;
        }
    }

    public Galdezo.Server.BLL.Session Session
    {
        get
        {
            return _session;
        }

        set
        {
            _session = value;
        }
    }

    public string[] Scopes
    {
        get
        {
            return _requestedScope;
        }

        set
        {
            _requestedScope = value;
        }
    }

    /// <summary>
    /// Holds the code's nonce for authorization codes and acr_values for the other two grants, and
    /// stays null when those values are empty.
    /// </summary>
    public string State
    {
        get
        {
            return _requestedAuthenticationMethod;

        }

        set
        {
            _requestedAuthenticationMethod = value;
        }
    }

    public bool SilentLogin
    {
        get
        {
            return _RemeberUser;
        }

        set
        {
            _RemeberUser = value;
        }
    }

    protected OAuth2Request()
    {
        _id = System.Guid.NewGuid();
    }

    /// <summary>
    /// Reads the parameters, dispatches on grant_type and applies the client secret rule; any
    /// failure surfaces as an exception, so a returned request is always non-null.
    /// </summary>
    internal static OAuth2Request FromHttpRequest(Galdezo.Server.BLL.Zone zone, Galdezo.Server.IdentityProvider.OAuth2.Provider provider, Galdezo.WebServer.HttpContext HttpContext)
    {
        Galdezo.WebServer.HttpRequest httpRequest = HttpContext.Request;

        NameValueCollection QueryString;

        //QueryString can be in the body of the request (if we are using POST) or in the URL (if we are using GET)
        if (httpRequest.Method.Equals("POST"))
        {
            // The content type is matched as a substring ignoring case, so
            // "application/x-www-form-urlencoded; charset=utf-8" is accepted.
            if (httpRequest.ContentType?.IndexOf("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) == -1)
            {
                throw new Galdezo.OAuth2.OAuth2InvalidRequestException("You must use application/x-www-form-urlencoded in the request body to post OAuth2 Parameters");
            }

            // The body is parsed by blocking on the async parser because this factory is
            // synchronous.
            QueryString = HttpQuery.ParseAsync(httpRequest.InputStream).GetAwaiter().GetResult();
        }
        else
        {
            // Non-POST requests, including the GET that the code grant requires, take their
            // parameters from the URL.
            QueryString = httpRequest.QueryString;
        }

        // Galdezo.OAuth2.OAuth2MissingParameterException from Galdezo.OAuth2
        Galdezo.Server.IdentityProvider.OAuth2.GrantType grantType = (Galdezo.Server.IdentityProvider.OAuth2.GrantType) Enum.Parse(typeof(Galdezo.Server.IdentityProvider.OAuth2.GrantType), QueryString["grant_type"] ?? throw new Galdezo.OAuth2.OAuth2MissingParameterException("grant_type"), true);

        OAuth2Request tokenRequest = null;

        // grant_type was matched against GrantType member names ignoring case; a missing value
        // throws OAuth2MissingParameterException, and a value naming no member makes Enum.Parse
        // throw ArgumentException.
        switch (grantType)
        {
            case Galdezo.Server.IdentityProvider.OAuth2.GrantType.AuthorizationCode:
                tokenRequest = new AuthorizationCodeRequest(zone, provider, HttpContext, QueryString);
                break;

            case Galdezo.Server.IdentityProvider.OAuth2.GrantType.RefreshToken:
                tokenRequest = new RefreshTokenRequest(zone, provider, HttpContext, QueryString);
                break;

            case Galdezo.Server.IdentityProvider.OAuth2.GrantType.Password:
                tokenRequest = new PasswordGrantRequest(zone, provider, HttpContext, QueryString);
                break;
        }

        // Still null when grant_type parsed to a GrantType member that has no case above.
        if (tokenRequest == null)
        {
            // OAuth2InvalidRequestException from Galdezo.OAuth2
            throw new Galdezo.OAuth2.OAuth2InvalidRequestException("Unknown or unsupported grant type");
        }

        // Checked only after construction, so grant-specific parameters are validated first; a
        // client that requires a secret is rejected unless ValidateClient reported a matching one.
        if (tokenRequest.Client.RequireSecretForTokenEndpoint)
        {
            if (!tokenRequest.ClientAuthenticated)
            {
                // OAuth2InvalidRequestException from Galdezo.OAuth2
                throw new Galdezo.OAuth2.OAuth2InvalidRequestException("You must use client_id and client_secret in the request body to post OAuth2 Parameters");
            }
        }

        return tokenRequest;
    }
}

/// <summary>
/// Exposes a fixed GUID that is parsed once when the type is first used, so every read returns the
/// same value.
/// </summary>
internal static class ServerIdentity
{
    internal static Guid ServerId
    {
        get
        {
            return s_serverId;
        }
    }

    private static readonly Guid s_serverId = Guid.Parse("73403593-239D-4A73-8F45-26C57642EB33");
}
