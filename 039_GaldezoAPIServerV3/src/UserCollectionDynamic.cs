/*
 * Dynamic user collection: a Guid-keyed user collection that adds a Script property sent and
 * received over REST, while everything else comes from the UserCollection base.
 */
using System;
using System.Linq.Expressions;
using System.Net.Http;

using Galdezo.Rest;

using SPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.UserCollectionStatic, object>>;
using LPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Device, object>>;
using PPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.Package, object>>;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Represents a dynamic user collection.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.UserCollectionDynamic")]
	public class UserCollectionDynamic : UserCollection
	{
		/// <summary>
		/// Script of the user collection.
		/// </summary>
		[RestProperty]
		public Script Script { get; set; }

        #region Constructor(s)

        public UserCollectionDynamic()
            : base()
        {
        }

		/// <summary>
		/// The Guid goes straight to the base constructor, and neither constructor sets a script.
		/// </summary>
		public UserCollectionDynamic(Guid id)
		: base(id)
		{
		}

		#endregion 
    }
}
