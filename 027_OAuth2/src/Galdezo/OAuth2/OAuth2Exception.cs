using System;

namespace Galdezo.OAuth2
{
    /// <summary>
    /// An OAuth2 error (RFC 6749 section 5.2): <see cref="Code"/> is the "error" value,
    /// <see cref="Description"/> the "error_description".
    /// </summary>
    public class OAuth2Exception : Exception
    {
        public const String ERR_INVALID_REQUEST = "invalid_request";
        public const String ERR_INVALID_GRANT = "invalid_grant";
        public const String ERR_UNAUTHORIZED_CLIENT = "unauthorized_client";
        public const String ERR_ACCESS_DENIED = "access_denied";

        public String Code { get; }
        public String Description { get; }

        public OAuth2Exception(String code, String description)
            : base(description ?? code)
        {
            Code = code;
            Description = description;
        }
    }

    public class OAuth2InvalidRequestException : OAuth2Exception
    {
        public OAuth2InvalidRequestException(String description)
            : base(ERR_INVALID_REQUEST, description)
        {
        }
    }

    public class OAuth2MissingParameterException : OAuth2InvalidRequestException
    {
        public OAuth2MissingParameterException(String parameter)
            : base("Missing parameter '" + parameter + "'.")
        {
        }
    }

    public class OAuth2UnauthorizedClient : OAuth2Exception
    {
        public OAuth2UnauthorizedClient(String description)
            : base(ERR_UNAUTHORIZED_CLIENT, description)
        {
        }
    }

    public class OAuth2AccessDenied : OAuth2Exception
    {
        public OAuth2AccessDenied()
            : this(null)
        {
        }

        public OAuth2AccessDenied(String description)
            : base(ERR_ACCESS_DENIED, description)
        {
        }
    }
}
