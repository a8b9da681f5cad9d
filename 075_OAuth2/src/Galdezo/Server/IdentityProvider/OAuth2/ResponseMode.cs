/*
 * Computes a 32-bit FNV-1a hash over a string's UTF-16 chars, returning 0 for null. Response modes
 * give underscore spellings the same values.
 */
#region Extensions

internal sealed class Fnv1aHasher
{
    internal static uint ComputeHash(string e)
    {
        const uint FnvPrime = 16777619;
        const uint FnvOffsetBasis = 2166136261;

        uint hash = 0;
        if (e != null)
        {
            hash = FnvOffsetBasis;
            for (int i = 0; i < e.Length; ++i)
            {
                // The uint multiply wraps on overflow in the default unchecked context.
                hash = (e[i] ^ hash) * FnvPrime;
            }
        }

        return hash;
    }
}

#endregion

namespace Galdezo.Server.IdentityProvider.OAuth2
{
    #region OAuth2.Server_00_Provider

    enum ResponseMode
    {
        Query = 0,
        Fragment = 1,
        FormPost = 2, Form_Post = 2,
        JsMessage = 3, Js_Message = 3
    }
    #endregion
}
