/*
 * Credential subtype that adds a Password string, sent as a REST property along with the
 * Credential base.
 */
using System;
using Galdezo.Rest;


namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.CredentialStatic")]
    public class CredentialStatic : Credential {
        [RestProperty] public String Password { get; set; }

        public CredentialStatic() : base()
        {}

        public CredentialStatic(Guid id) : base(id)
        {}
    }
}
