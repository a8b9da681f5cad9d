/*
 * Wraps API filters and entity filters as read-only entities keyed by Guid, and lets callers read
 * or replace the entity filter on six kinds of wrapped entity. GetFilter and SetFilter choose a
 * branch by the wrapper's runtime type and reach the API object through GetData. Entities of any
 * other type get null.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
	using API = Galdezo.API.Server.V3;
	public class Filter : Entity<System.Guid>
	{
		private readonly API.Filter _Filter;

		public string Type
		{
			get { return _Filter.Type; }
		}

		public API.FilterContext Context
		{
			get { return _Filter.Context; }
		}

		public System.Collections.Hashtable Settings
		{
			// Builds a new Hashtable on every read, so edits to the returned table never reach the
			// API filter. If the API Settings dictionary is null, the Hashtable constructor
			// throws.
			get { return ToHashtable(_Filter.Settings); }
		}

		public string Value
		{
			get { return _Filter.Value; }
		}

		internal Filter(API.Filter filter) : base(filter.ID)
		{
			_Filter = filter;
		}

		internal API.Filter GetFilter()
		{
			return _Filter;
		}
	}

	public class EntityFilter : Entity<System.Guid>
	{
		private readonly API.EntityFilter _EntityFilter;

		public API.FilterSetOperator Operator
		{
			get { return _EntityFilter.Operator; }
		}

		internal EntityFilter(API.EntityFilter entityFilter) : base(entityFilter.ID)
		{
			_EntityFilter = entityFilter;
		}

		internal API.EntityFilter GetEntityFilter()
		{
			return _EntityFilter;
		}

		/// <summary>
		/// A null entity matches no type pattern and also yields null.
		/// </summary>
		internal static API.EntityFilter GetFilter(Entity entity)
		{
			switch (entity)
			{
				case Types.Action action:
					return action.GetData().Filters;
				case Types.ActionSet actionSet:
					return actionSet.GetData().Filters;
				case Types.PackageSnapshot packageSnapshot:
					return packageSnapshot.GetData().Filters;
				case Types.ConditionSet conditionSet:
					return conditionSet.GetData().Filters;
				case Types.Deployment deployment:
					return deployment.GetData().Filters;
				case Types.DeploymentAction deploymentAction:
					return deploymentAction.GetData().Filters;
			}
			return null;
		}

		internal static API.EntityFilter SetFilter(Entity entity, API.FilterSetOperator @operator)
		{
			// The new filter carries only the operator. It goes to the entity's own Set together
			// with the fixed "Execute For User" set and a false flag, and Set's result is
			// returned. For an unsupported entity the filter is built, discarded and null is
			// returned.
			var filter = new API.EntityFilter();
			filter.Operator = @operator;
			switch (entity)
			{
				case Types.Action action:
					return action.GetData().Set(filter, new System.Collections.Generic.HashSet<string> { "Execute For User" }, false);
				case Types.ActionSet actionSet:
					return actionSet.GetData().Set(filter, new System.Collections.Generic.HashSet<string> { "Execute For User" }, false);
				case Types.PackageSnapshot packageSnapshot:
					return packageSnapshot.GetData().Set(filter, new System.Collections.Generic.HashSet<string> { "Execute For User" }, false);
				case Types.ConditionSet conditionSet:
					return conditionSet.GetData().Set(filter, new System.Collections.Generic.HashSet<string> { "Execute For User" }, false);
				case Types.Deployment deployment:
					return deployment.GetData().Set(filter, new System.Collections.Generic.HashSet<string> { "Execute For User" }, false);
				case Types.DeploymentAction deploymentAction:
					return deploymentAction.GetData().Set(filter, new System.Collections.Generic.HashSet<string> { "Execute For User" }, false);
			}
			return null;
		}
	}
}
