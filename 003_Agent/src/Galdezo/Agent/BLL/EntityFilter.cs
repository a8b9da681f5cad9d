/*
 * Evaluates filter groups against an execution context, combining groups with the top-level
 * Operator while each group combines its own conditions with the opposite operator. The
 * constructor turns the data-layer groups into FilterSet objects and keeps only the non-empty
 * ones, so every method works on the same pruned list. Matching comes as a three-valued
 * prediction, a synchronous check and an async check, and ToDalFilters builds the data-layer
 * record from an API message.
 */
using DalFilters = Galdezo.Agent.DAL.Filters;
using DalFilterSet = Galdezo.Agent.DAL.FilterSet;

namespace Galdezo.Agent.BLL;

public sealed class EntityFilter
{
  private readonly DalFilters data;

  readonly System.Collections.Generic.List<FilterSet> sets = new(16);

  public FilterSetOperator Operator => (FilterSetOperator)data.Operator;

  public bool IsEmpty => sets.Count == 0;

  internal EntityFilter(DalFilters data)
  {
    // A null record is replaced by an empty one, so Sets can be iterated; the filter then has no
    // groups, and every match method treats that as a match.
    this.data = data ?? new DalFilters();

    foreach (DalFilterSet set in this.data.Sets)
    {
      FilterSet value = new FilterSet(set);
      // Empty groups are dropped here, so IsEmpty and the no-groups shortcuts count only groups
      // that can constrain anything.
      if (!value.IsEmpty)
        sets.Add(value);
    }
  }

  internal void ApplySnapshots(ref System.Collections.Generic.Dictionary<System.Guid, PackageSnapshot> locator, Galdezo.Agent.Shared.ExecuteContext context, Galdezo.Agent.Shared.ExecuteContextStage stage, bool flag)
  {
    foreach (FilterSet set in sets)
    {
      // The dictionary is passed by ref, so a group may replace it and the next group works on the
      // replacement.
      set.ApplyToPackages(ref locator, context, stage, flag);
    }
  }

  internal System.Collections.Generic.IEnumerable<Galdezo.Agent.Shared.ContentRef> EnumerateContent(Galdezo.Agent.Shared.ExecuteContext context, bool secondOption, bool secondFlag)
  {
    foreach (FilterSet set in sets)
    {
      foreach (Galdezo.Agent.Shared.ContentRef result in set.EnumerateContentRefs(context, secondOption, secondFlag))
      {
        yield return result;
      }
    }
  }

  internal FilterPredictResult Predict(Galdezo.Agent.Shared.ExecuteContext context)
  {
    if (context == null)
      return FilterPredictResult.NotPredictable;

    if (sets.Count == 0) return FilterPredictResult.Match;

    // Groups are joined with Operator, and the conditions inside each group use the opposite
    // operator; for example, Or across groups means And inside each group.
    FilterSetOperator set_operator = Operator == FilterSetOperator.Or ? FilterSetOperator.And : FilterSetOperator.Or;

    FilterPredictResult result = FilterPredictResult.NoMatch;

    foreach (FilterSet set in sets)
    {
      FilterPredictResult value = set.PredictMatch(context, set_operator);

      // Under Or the first Match decides, and an undecidable group only turns a final NoMatch into
      // NotPredictable. For example, NoMatch, NotPredictable, NoMatch gives NotPredictable.
      if (Operator == FilterSetOperator.Or)
      {
        if (value == FilterPredictResult.Match) return FilterPredictResult.Match;
        if (value == FilterPredictResult.NotPredictable) result = FilterPredictResult.NotPredictable;
      }
      else
      {
        // Under And, any NoMatch or NotPredictable group decides at once, so the result is Match
        // only when every group predicts Match.
        if (value == FilterPredictResult.NoMatch) return FilterPredictResult.NoMatch;
        if (value == FilterPredictResult.NotPredictable) return FilterPredictResult.NotPredictable;
      }
    }
    if (Operator == FilterSetOperator.And) return FilterPredictResult.Match;

    return result;
  }

  internal bool Matches(Galdezo.Agent.Shared.ExecuteContext context)
  {
    if (sets.Count == 0) return true;

    FilterSetOperator set_operator = Operator == FilterSetOperator.Or ? FilterSetOperator.And : FilterSetOperator.Or;

    foreach (FilterSet set in sets)
    {
      bool value = set.IsMatch(context, set_operator);
      if (Operator == FilterSetOperator.Or)
      {
        if (value) return true;
        continue;
      }
      if (!value) return false;
    }
    // Reaching here under Or means no group matched, so the result is false; under And it means
    // every group matched, so the result is true.
    return Operator == FilterSetOperator.And;
  }

  internal async System.Threading.Tasks.Task<bool> MatchAsync(Galdezo.Agent.Shared.ExecuteContext context)
  {
    if (sets.Count == 0) return true;

    FilterSetOperator set_operator = Operator == FilterSetOperator.Or ? FilterSetOperator.And : FilterSetOperator.Or;

    foreach (FilterSet set in sets)
    {
      bool value = await set.IsMatchAsync(context, set_operator);

      if (Operator == FilterSetOperator.Or)
      {
        if (value) return true;
        continue;
      }
      if (!value) return false;
    }
    return Operator == FilterSetOperator.And;
  }

  internal static DalFilters ToDalFilters(Galdezo.API.ServerAgent.V1.Filters data)
  {
    DalFilters result = new DalFilters
    {
      Operator = data.Operator
    };

    foreach (Galdezo.API.ServerAgent.V1.FilterSet set in data.Sets)
    {
      // Empty groups are copied too; they are dropped only when an EntityFilter is built from the
      // record.
      result.Sets.Add(FilterSet.ToDataModel(set));
    }
    return result;
  }
}
