namespace Galdezo.Licensing
{
    /// <summary>
    /// The library's resources. The licence server's public key is not part of these sources:
    /// Server_RSAPublicKey stays empty, so no access token verifies and every licence check refuses.
    /// </summary>
    internal static class Resources
    {
        internal const string Server_RSAPublicKey = "";

        internal const string jwt_access_token_version = "jwt_access_token_version";
        internal const string jwt_access_token_id = "jwt_access_token_id";
        internal const string jwt_access_token_product_id = "jwt_access_token_product_id";
        internal const string jwt_access_token_product_name = "jwt_access_token_product_name";
        internal const string jwt_access_token_license_type = "jwt_access_token_license_type";
        internal const string jwt_access_token_features = "jwt_access_token_features";
        internal const string jwt_access_token_feature_id = "jwt_access_token_feature_id";
        internal const string jwt_access_token_feature_expires = "jwt_access_token_feature_expires";
        internal const string jwt_access_token_secret = "jwt_access_token_secret";
        internal const string jwt_access_token_nonce = "jwt_access_token_nonce";
        internal const string jwt_access_token_name = "jwt_access_token_name";
        internal const string jwt_access_token_ip = "jwt_access_token_ip";
        internal const string jwt_token_issued_at = "jwt_token_issued_at";
        internal const string jwt_token_expires = "jwt_token_expires";

        internal const string unknown_access_token_version = nameof(unknown_access_token_version);
        internal const string verification_failed = "verification_failed";
    }
}
