/*
 * Carries the value a filter produced, alongside the fields of ExecuteResult.
 */
namespace Galdezo.Agent.Shared
{
    public sealed class FilterExecuteResult : ExecuteResult
    {
        public object? Result { get; set; }
    }
}
