using Galdezo.Agent.Shared;

namespace Galdezo.Deploy
{
    /// <summary>
    /// Resolves variables for a deploy context. A deploy context carries no agent environment, so variables
    /// linked to an agent credential resolve to nothing, as they do without a context.
    /// </summary>
    public static class VariableSetExtensions
    {
        public static string Parse(this VariableSet variables, DeployContext context, string input, bool includeSensitive = true)
        {
            return variables.Parse((EnvironmentContext)null, input, includeSensitive);
        }
    }
}
