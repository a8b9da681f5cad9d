/*
 * Three outcomes of a filter prediction, with NotPredictable as the zero default.
 */
namespace Galdezo.Agent.BLL {
	public enum FilterPredictResult {
		NotPredictable=0,
		Match,
		NoMatch,
 }
}
