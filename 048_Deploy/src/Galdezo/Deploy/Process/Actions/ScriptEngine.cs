namespace Galdezo.Deploy.Process.Actions
{
    /// <summary>
    /// The interpreter a script content runs with.
    /// </summary>
    public enum ScriptEngine
    {
        Batch = 1,
        VBScript = 2,
        PowerShell = 3,
    }
}
