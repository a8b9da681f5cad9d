namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// Defines the execution frequency of an action set, controlling how often 
    /// an action set is executed during the lifecycle of an agent.
    /// This is primarily used to prevent redundant executions of actions that 
    /// only need to run once per user, device, or ever.
    /// </summary>
    public enum ActionSetFrequency
    {
        Always,
        OncePerUserPerDevice,
        OncePerDevice
    }
}
