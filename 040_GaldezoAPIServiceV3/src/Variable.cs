using System;
using Galdezo.Rest;

namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.Variable")]
    public class Variable : Entity<String> {
        [RestProperty]
        public String Value { get; protected set; }

        [RestProperty]
        public VariableType Type { get; protected set; }

        [RestProperty]
        public Boolean Sensitive { get; protected set; }

        internal Variable() {
        }
    }
}
