/// <summary>File name extensions the file system handlers look at.</summary>
internal static class FileExtensions
{
    internal const string OpenTypeFont = ".otf";
    internal const string Bundle = ".bundle";
    internal const string Application = ".app";
}
