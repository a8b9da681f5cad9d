/*
 * Trigger types 1 to 4 plus ServerStartup at 10, so zero matches none.
 */
namespace Galdezo.Server.BLL
{
    public enum ScheduledTaskTriggerType
    {
        Daily = 1,
        Weekly = 2,
        Monthly = 3,
        Interval = 4,
        ServerStartup = 10
    }
}
