namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Privilege names are plain strings with a shared "galdezo." prefix; changing a value breaks
    /// any stored or compared name.
    /// </summary>
    public static class Privilege
    {
        public const string Addable = "galdezo.addable";

        public const string Removable = "galdezo.removable";

        public const string Creatable = "galdezo.creatable";

        public const string Viewable = "galdezo.viewable";

        public const string Updatable = "galdezo.updatable";

        public const string Deletable = "galdezo.deletable";
    }
}
