/*
 * Two operators, And and Or, for combining the filters in a set.
 */
namespace Galdezo.Agent.BLL {
	public enum FilterSetOperator {
		And,
		Or
	}
}
