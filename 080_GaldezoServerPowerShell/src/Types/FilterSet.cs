/*
 * Holds an API filter set under a Guid ID, exposing nothing but the raw object through
 * GetFilterSet.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
	using API = Galdezo.API.Server.V3;
	public class FilterSet : Entity<System.Guid>
	{
		private readonly API.FilterSet _FilterSet;

		internal FilterSet(API.FilterSet filterSet) : base(filterSet.ID)
		{
			_FilterSet = filterSet;
		}

		internal API.FilterSet GetFilterSet()
		{
			return _FilterSet;
		}
	}
}
