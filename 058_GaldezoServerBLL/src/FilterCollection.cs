/*
 * List-type filter collection that republishes the base's protected name and description as REST
 * properties, with the name required and non-null.
 */
using Galdezo.Cache;
using Galdezo.Rest;
using System;

namespace Galdezo.Server.BLL
{
	public class FilterCollection : FilterCollectionBase
	{
		#region Properties
		[RestProperty(Required = true, Nullable = false)]
		public new string Name { get { return base.Name; } set { base.Name = value; } }
		[RestProperty]
		public new string Description { get { return base.Description; } set { base.Description = value; } }
		#endregion

		/// <summary>
		/// New instances start with Type set to List, while the DAL-record constructor keeps
		/// whatever type the record holds.
		/// </summary>
		public FilterCollection() : base(new Galdezo.Server.DAL.FilterCollection { Type = (byte) FilterCollectionType.List }) { }
		internal FilterCollection(Galdezo.Server.DAL.FilterCollection c) : base(c) { }
	}
}
