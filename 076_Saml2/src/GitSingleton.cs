/// <summary>
/// The source branch stamped into the build (RuntimeInfo). No branch is stamped into this build, so it reads as an
/// internal build.
/// </summary>
internal static class GitSingleton
{
	internal static string BranchDetails => "";
}
