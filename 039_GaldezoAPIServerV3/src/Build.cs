// Names of the build branches the version stamp (Assembly_) compares its branch with.
internal static class Build
{
    internal static class String
    {
        internal const string None = "";

        internal static class Branch
        {
            internal const string Master = "master";
            internal const string Develop = "develop";
            internal const string Release = "release/";
        }
    }
}
