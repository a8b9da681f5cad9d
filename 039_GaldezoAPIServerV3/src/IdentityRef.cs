/*
 * Carries a compact reference to an identity (its id, type, name and display name) as a complex
 * value embedded in other resources rather than a standalone entity.
 */
using Galdezo.Rest;
using System;

namespace Galdezo.API.Server.V3
{
    [RestResource(Type = RestResourceType.Complex, Name = "Galdezo.Server.BLL.IdentityRef")]
    public class IdentityRef
    {
        [RestProperty]
        public string ID {
            get;
            protected set;
        }
        [RestProperty]
        public IdentityType Type {
            get;
            protected set;
        }
        [RestProperty]
        public string Name {
            get;
            protected set;
        }
        [RestProperty]
        public string DisplayName {
            get;
            protected set;
        }

        /// <summary>
        /// Internal construction keeps creation inside this assembly, and the protected setters
        /// leave the values read-only to outside callers.
        /// </summary>
        internal IdentityRef() { }
        
    }
}
