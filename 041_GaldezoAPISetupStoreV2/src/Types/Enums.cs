namespace Galdezo.API.SetupStore.V2.Types {

	/// <summary>
	/// Action set types of the store; the connector maps each to its own.
	/// </summary>
	public enum ActionSetType {
		Install,
		CustomReinstall,
		CustomUpdate,
		UpdateOnly,
		Custom
	}

	/// <summary>
	/// How the filter sets of a Filters combine: all must match (Intersection) or any (Sum).
	/// </summary>
	public enum FilterSetOperator {
		Intersection = 0,
		Sum = 1
	}

	/// <summary>
	/// What an entity attribute holds: plain data, content, or a reference to an entity.
	/// </summary>
	public enum EntityAttributeType {
		Data = 0,
		Content = 1,
		Ref = 2
	}
}
