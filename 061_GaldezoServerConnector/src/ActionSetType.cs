namespace Galdezo.Server.Connector
{
	public enum ActionSetType
	{
		Distribute,
		Install,
		Launch,
		Uninstall,
		Repair,
		Pull,
		PullRestore,
		PushBackup,
		PushInventory,
		Startup,
		Reboot,
		ConfigurationMoment
	}
}
