/*
 * Six privilege names held as string constants that share one dotted prefix; being const, their
 * values are copied into calling code when it compiles.
 */
namespace Galdezo.Agent.BLL {
	public static class Privilege {
		public const string Addable = "galdezo.addable";
		public const string Removable = "galdezo.removable";
		public const string Creatable = "galdezo.creatable";
		public const string Viewable = "galdezo.viewable";
		public const string Updatable = "galdezo.updatable";
		public const string Deletable = "galdezo.deletable";
	}
}
