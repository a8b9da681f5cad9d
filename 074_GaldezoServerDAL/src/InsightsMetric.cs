/*
 * Holds an entity identifier paired with a 16-bit type code, with plain get/set accessors and no
 * logic or storage access.
 */
using System;
using Galdezo.DAL;
using Galdezo.Cache;

namespace Galdezo.Server.DAL
{
	/// <summary>
	///  Accessors
	/// </summary>
	public class InsightsMetric
	{
		// Fields
		private Guid _entity;
		private Int16 _type;

		// Accessors
		public Guid Entity
		{
			get { return this._entity; }
			set { this._entity = value; }
		}
		public Int16 Type
		{
			get { return this._type; }
			set { this._type = value; }
		}
	}
}
