/*
 * Holds a session Guid and its ServiceProviderSession map keyed by Guid, which starts empty rather
 * than null.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.IdentityProvider.Saml2
{
  [JsonObject(MemberSerialization.OptOut)]
  class IdentityProviderSession
  {
    public Guid Id { get; set; }

    public Dictionary<Guid, ServiceProviderSession> SpSessions { get; set; } = new Dictionary<Guid, ServiceProviderSession>();
  }
}
