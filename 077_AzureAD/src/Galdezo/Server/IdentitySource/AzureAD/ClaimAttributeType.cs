/*
 * Defines two named options, Guid and Upn, whose default underlying values are 0 and 1.
 */
using System;

namespace Galdezo.Server.IdentitySource.AzureAD
{
    public enum ClaimAttributeType
    {
        Guid,
        Upn
    }
}
