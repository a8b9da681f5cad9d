/*
 * Wraps a stored filter set as a list of business-layer filters and combines their results under
 * an And or Or operator. Prediction and both matching methods walk the list in order and stop at
 * the first deciding result. Package application and content-ref enumeration pass through every
 * filter. ToDataModel builds the stored form from the API form.
 */
using System.Collections.Generic;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Tmb;

using API = Galdezo.API;
using ContentRef = Galdezo.Agent.Shared.ContentRef;

namespace Galdezo.Agent.BLL;



public sealed class FilterSet
{
	private readonly Galdezo.Agent.DAL.FilterSet m_dao;
	/// <summary>
	/// Holds the filters in stored order; 16 is only the initial capacity.
	/// </summary>
	private readonly List<Filter> m_filters = new List<Filter>(16);
	public bool IsEmpty => m_filters.Count == 0;

	internal FilterSet( Galdezo.Agent.DAL.FilterSet dao )
	{
		m_dao = dao;

		foreach( var filter_dao in dao.Filters )
		{
			m_filters.Add(new Filter(filter_dao));
		}
	}




	/// <summary>
	/// Each filter may replace the dictionary through ref, so the next filter works on whatever the
	/// previous one left behind.
	/// </summary>
	internal void ApplyToPackages( ref Dictionary<System.Guid,PackageSnapshot> packages, ExecuteContext context, ExecuteContextStage completedStage, bool shared )
	{
		foreach( var filter in m_filters )
		{
			filter.ApplyToContent(ref packages, context, completedStage, shared);
		}
	}




	/// <summary>
	/// Lazy: filters are asked only as the caller iterates, and refs come out filter by filter in
	/// list order.
	/// </summary>
	internal IEnumerable<ContentRef> EnumerateContentRefs( ExecuteContext context, bool shared, bool includeTransient )
	{
		foreach( var filter in m_filters )
		{
			foreach( var dependency in filter.EnumerateContentRefs(context, shared, includeTransient) )
			{
				yield return dependency;
			}
		}
	}





	/// <summary>
	/// A null context gives NotPredictable before the empty check. With Or, the first Match wins,
	/// and any NotPredictable turns the final NoMatch into NotPredictable; for example, results
	/// NoMatch, NotPredictable, NoMatch give NotPredictable. With And, the first NoMatch or
	/// NotPredictable is returned at once, otherwise Match.
	/// </summary>
	internal FilterPredictResult PredictMatch( ExecuteContext context, FilterSetOperator @operator )
	{
		if (context == null)
		{
			return FilterPredictResult.NotPredictable;
		}

		if (m_filters.Count == 0) // all package passed filter.
		{
			return FilterPredictResult.Match;
		}

		var unknown_result = FilterPredictResult.NoMatch;

		// ist mindestens ein Filter erfüllt?
		foreach (Filter filter in m_filters)
		{
			FilterPredictResult result = filter.PredictResult(context);

			if(@operator == FilterSetOperator.Or)
			{
				if (result == FilterPredictResult.Match)
				{
					return FilterPredictResult.Match;
				}
				else if (result == FilterPredictResult.NotPredictable)
				{
					unknown_result = FilterPredictResult.NotPredictable;
				}
			}
			else
			{
				if (result == FilterPredictResult.NoMatch)
				{
					return FilterPredictResult.NoMatch;
				}
				else if (result == FilterPredictResult.NotPredictable)
				{
					return FilterPredictResult.NotPredictable;
				}
			}
		}

		return (@operator!=FilterSetOperator.And) ? unknown_result : FilterPredictResult.Match;
	}




	/// <summary>
	/// Filters after the deciding one are not executed: Or stops at the first true and And at the
	/// first false. An empty set matches under either operator.
	/// </summary>
	internal bool IsMatch( ExecuteContext context, FilterSetOperator @operator )
	{
		if (m_filters.Count == 0) // all package passed filter.
		{
			return true;
		}

		// ist mindestens ein Filter erfüllt?
		foreach (Filter filter in m_filters)
		{
			bool filter_result = filter.ExecuteAndMatch(context);

			if (@operator == FilterSetOperator.Or)
			{
				if (filter_result) return true; // this FilterSet is ok.
			}
			else
			{
				if(!filter_result) return false; // this FilterSet is not ok.
			}
		}

		return @operator == FilterSetOperator.And; // If and, and we reach this point, all filters match. If or, none match.
	}




	/// <summary>
	/// Awaits each filter in turn, so filters run one after another, with the same early exit as
	/// IsMatch.
	/// </summary>
	internal async Task<bool> IsMatchAsync( ExecuteContext context, FilterSetOperator @operator )
	{
		if (m_filters.Count == 0) // all package passed filter.
		{
			return true;
		}

		// ist mindestens ein Filter erfüllt?
		foreach (Filter filter in m_filters)
		{
			bool filter_result = await filter.ExecuteAsync(context);

			if (@operator == FilterSetOperator.Or)
			{
				if (filter_result) return true; // this FilterSet is ok.
			}
			else
			{
				if(!filter_result) return false; // this FilterSet is not ok.
			}
		}

		return @operator == FilterSetOperator.And;
	}





	/// <summary>
	/// Copies the ID and converts each API filter in order.
	/// </summary>
	internal static Galdezo.Agent.DAL.FilterSet ToDataModel( API.ServerAgent.V1.FilterSet filterSet )
	{
		var dao = new Galdezo.Agent.DAL.FilterSet
		{
			ID = filterSet.ID
		};

		foreach (API.ServerAgent.V1.Filter filter in filterSet.Filters)
		{
			dao.Filters.Add(Filter.ToDalFilter(filter));
		}

		return dao;
	}
}
