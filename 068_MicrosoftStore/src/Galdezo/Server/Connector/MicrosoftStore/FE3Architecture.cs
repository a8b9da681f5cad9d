/*
 * Processor architecture values, with Neutral and Unknown alongside three concrete ones.
 */
namespace Galdezo.Server.Connector.MicrosoftStore
{
    public enum FE3Architecture
    {
        X86,
        X64,
        Arm,
        Neutral,
        Unknown
    }
}
