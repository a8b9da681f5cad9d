namespace Galdezo.Deploy
{
    /// <summary>
    /// How an action may run beside others of the same scope (see <see cref="ActionHandler.Concurrency"/>).
    /// </summary>
    public enum ActionConcurrency
    {
        Default,
        Shared,
        Unlimited
    }
}
