namespace Galdezo.Satellite.BLL
{
    /// <summary>
    /// Where a set of settings belongs.
    /// </summary>
    public enum SettingPlacement
    {
        System = 1,
        Zone = 4
    }
}
