/*
 * Wraps a dynamic user collection whose Script can be read and set. Setting it writes straight
 * into the wrapped API object, and the new GetData returns that object as UserCollectionDynamic.
 */
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class UserCollectionDynamic : UserCollection
    {
        private readonly API.Server.V3.UserCollectionDynamic _data;

        public Galdezo.API.Server.V3.Script Script
        {
            get => _data.Script;
            set => _data.Script = value;
        }

        internal UserCollectionDynamic(API.Server.V3.UserCollectionDynamic data) : base(data)
        {
            _data = data;
        }

        internal new API.Server.V3.UserCollectionDynamic GetData()
        {
            return _data;
        }
    }
}
