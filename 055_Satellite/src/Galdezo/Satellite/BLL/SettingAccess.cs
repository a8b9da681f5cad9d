namespace Galdezo.Satellite.BLL
{
    /// <summary>
    /// Who may change a setting: System ones only the system token.
    /// </summary>
    public enum SettingAccess
    {
        Everyone = 0,
        System = 1
    }
}
