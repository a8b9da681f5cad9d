namespace Galdezo.WindowsApp
{
    /// <summary>
    /// The ProcessorArchitecture of a package identity (neutral when the manifest names none).
    /// </summary>
    public enum ProcessorArchitecture
    {
        Neutral,
        x86,
        x64,
        Arm,
        Arm64
    }
}
