/*
 * Static user collection: a user collection type with nothing of its own beyond two constructors,
 * told apart from the dynamic kind only by its REST resource name.
 */
using System;
using System.Linq.Expressions;
using System.Net.Http;

using Galdezo.Rest;
using SPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.UserCollectionStatic, object>>;


namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Represents a static user collection.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.UserCollectionStatic")]
	public class UserCollectionStatic : UserCollection
	{
        #region Constructor(s)

        public UserCollectionStatic()
            : base()
        {
        }

        public UserCollectionStatic(Guid id)
		: base(id)
		{
		}

		#endregion   
    }
}
