/*
 * Wraps a static user collection. It adds no properties and only hides GetData, so callers get the
 * wrapped object as UserCollectionStatic.
 */
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class UserCollectionStatic : UserCollection
    {
        private readonly API.Server.V3.UserCollectionStatic _data;

        internal UserCollectionStatic(API.Server.V3.UserCollectionStatic data) : base(data)
        {
            _data = data;
        }

        internal new API.Server.V3.UserCollectionStatic GetData()
        {
            return _data;
        }
    }
}
