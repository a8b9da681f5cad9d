namespace Galdezo.Server.Connector.MicrosoftSCCM
{
    // The names the provider looks for in a pushed package's actions, attributes and filters. Nothing in
    // the tree holds their values: each is its member's name in lower case, as the provider's own action
    // types ("install", "uninstall", "auto") are written.

    internal static class ActionType
    {
        internal const string Dependency = "dependency";
        internal const string Execute = "execute";
        internal const string Detection = "detection";
        internal const string Validation = "validation";
    }

    internal static class AttributeName
    {
        internal const string Content = "content";
    }

    internal static class AttributeSetting
    {
        internal const string Name = "name";
    }

    internal static class FilterType
    {
        internal const string Registry = "registry";
        internal const string Value = "value";
        internal const string File = "file";
    }

    internal static class FilterSetting
    {
        internal const string Value = "value";
        internal const string Path = "path";
        internal const string Name = "name";
    }

    internal static class Method
    {
        internal const string Exec = "exec";
    }
}
