namespace Galdezo.Server.Connector
{
	public enum ActionSetProcess
	{
		Sequential,
		SequentialIgnoreError,
		StopAtFirstEffectiveAction,
		StopAtFirstSuccessfulAction
	}
}
