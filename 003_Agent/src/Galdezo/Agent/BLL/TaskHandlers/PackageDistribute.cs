/*
 * Runs a package's Distribute action set by passing that fixed ActionSetType to PackageExecute,
 * and supplies distribution wording through its translation.
 */
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.BLL.TaskHandlers;

public sealed class PackageDistribute : PackageExecute
{
    internal PackageDistribute(ExecuteContext context,
                               Package package,
                               PackageSnapshot snapshot,
                               string         zoneId,
                               VariableSet    variables,
                               ExecuteContextStage stage,
                               bool useSessionSnapshot = false):
        base(context, package, snapshot, ActionSetType.Distribute, zoneId, variables, stage, useSessionSnapshot, null)
    {
    }

    
    /// <summary>
    /// One static translation instance, holding its Name, Verb and Nuon values, is returned for
    /// every PackageDistribute.
    /// </summary>
    private static readonly TypeTranslation distributeTranslation = new TypeTranslation { Name = "Distribute", Verb = "Distributing", Nuon = "distribution" };

    protected sealed override TypeTranslation Translation
    {
        get { return distributeTranslation; }
    }
}
