/*
 * Three variable types numbered 0 to 2, with Unknown as zero.
 */
namespace Galdezo.Server.Connector
{
    public enum VariableType
    {
        Unknown = 0,
        Static = 1,
        Dynamic = 2
    }
}
