/*
 * A policy whose default constructor builds a non-builtin DAL policy of type 0, exposing Script as
 * a required, non-null REST property.
 */
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    public class PolicyScript : Policy
    {
                       public PolicyScript() : base(new DAL.Policy { Builtin = false, Type = 0 }) { }
        public PolicyScript(DAL.Policy data) : base(data) {}

        [RestProperty(Required = true, Nullable = false, Access = RestPropertyAccessFlags.Default)]
        public override string Script { get => base.Script; set => base.Script = value; }
    }
}
