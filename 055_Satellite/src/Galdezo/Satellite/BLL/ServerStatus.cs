namespace Galdezo.Satellite.BLL
{
    public enum ServerStatus
    {
        Registered = 0,
        Connected = 1
    }
}
