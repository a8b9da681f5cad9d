namespace Galdezo.Server.BLL
{
    public enum ScheduledTaskMultiInstance
    {
        /// <summary>
        /// Zero is IgnoreNew, so an unset mode ignores new instances.
        /// </summary>
        IgnoreNew = 0,

        Parallel = 1, //start new in parallel
    Queue = 2
    }
}
