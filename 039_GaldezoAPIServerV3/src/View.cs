/*
 * Saved view over one entity type. Its name, description, sort, filter set, source and column list
 * travel over REST, and the view can patch or delete itself through the client and path it
 * inherits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;

using Galdezo.Rest;

using LPath = System.Linq.Expressions.Expression<System.Func<Galdezo.API.Server.V3.View, object>>;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Represents a view.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.View")]
	public class View : Entity<Guid>
	{
		[RestProperty]
		public string Name { get; set; }

		[RestProperty]
		public EntityType Entity { get; set; }

		[RestProperty]
		public string Description { get; set; }

		/// <summary>
		/// True, if the view is built-in and can not be changed.
		/// </summary>
		[RestProperty]
		public bool BuiltIn { get; protected set; }

		[RestProperty]
		public ViewSort Sort { get; set; }

		[RestProperty]
		public ViewFilters Filters { get; set; }

		[RestProperty]
		public EntityRef Source { get; set; }

        /// <summary>
        /// Starts as an empty array rather than null, so a new view carries no columns and callers
        /// can enumerate it without a null check.
        /// </summary>
        [RestProperty]
        public ViewColumn[] Columns { get; set; } = new ViewColumn[0] {};

        #region Constructor(s)

        public View()
            : base()
        {
        }

        public View(Guid id)
            : base(id)
        {
        }

		#endregion    

		#region Public Methods

		public View Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		public View Patch(View data, HashSet<string> changes)
		{
			// Unlike Team, this patch goes to the view's own path rather than to path plus /patch.
			return client.Patch<View>(path, data, changes.ToArray());
		}

        public void Delete()
        {
            client.Delete(path);
        }

        #endregion
    }
}
