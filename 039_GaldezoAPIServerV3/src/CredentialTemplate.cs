/*
 * Credential subtype whose only addition is a CredentialVerify value in Verify. Both constructors
 * pass straight through to Credential.
 */
using System;
using Galdezo.Rest;


namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.CredentialTemplate")]
    public class CredentialTemplate : Credential {
        [RestProperty] public CredentialVerify Verify { get; set; }

        public CredentialTemplate() : base()
        {}

        public CredentialTemplate(Guid id) : base(id)
        {}
    }
}
