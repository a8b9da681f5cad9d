/*
 * Eight filter comparisons numbered 0 to 7, with Equal as the zero default.
 */
namespace Galdezo.Server.BLL
{
    public enum ScriptFilterOperator
    {
        Equal = 0,
        NotEqual = 1,
        Contains = 2,
        NotContains = 3,
        StartsWith = 4,
        EndsWith = 5,
        GreaterThan = 6,
        LessThan = 7
    }
}
