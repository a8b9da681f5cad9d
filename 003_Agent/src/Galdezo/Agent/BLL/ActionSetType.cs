namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// Defines the type of action set execution, determining which actions are 
    /// run and how the execution is handled in the context of a package lifecycle.
    /// This is used to control the flow of actions during distribution, 
    /// installation, launch, uninstallation, and repair processes.
    /// </summary>
    public enum ActionSetType
    {
        Distribute,
        Install,
        Launch,
        Uninstall,
        Repair
    }
}
