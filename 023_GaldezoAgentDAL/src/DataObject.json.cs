/*
 * Re-declares the base ObjectState with a getter that returns the base value, so the JSON ignore
 * attribute applies to it; Content and Event derive from this type.
 */
using Galdezo.Json;
using Galdezo.DAL;

namespace Galdezo.Agent.DAL
{
    public class DataObject<TID> : Galdezo.DAL.DataObject<TID>
    {
        protected DataObject(DataObjectState state, TID id) : base(state, id)
	    {
	    }

        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public new DataObjectState ObjectState
        {
            get
            {
                return base.ObjectState;
            }
        }
    }
}
