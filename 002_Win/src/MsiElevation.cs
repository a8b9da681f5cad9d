using Microsoft.Win32;

/// <summary>
/// Windows Installer's AlwaysInstallElevated policy, which takes effect only when set both for the machine
/// and for the user: set in both while an install runs in the user's session (else msiexec fails with
/// 1730 there), then put back as it was.
/// </summary>
internal static class MsiElevation {
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\Installer";
    private const string PolicyValue = "AlwaysInstallElevated";

    /// <summary>Sets the policy and returns the values it had (null where it was not set).</summary>
    internal static object?[] ApplyInstallPolicies(string? userSid) {
        string[] paths = GetPaths(userSid);
        object?[] original = new object?[paths.Length];
        for(int i = 0;i<paths.Length;i++) {
            using RegistryKey key = GetHive(i).CreateSubKey(paths[i],true);
            original[i]=key.GetValue(PolicyValue);
            key.SetValue(PolicyValue,1,RegistryValueKind.DWord);
        }
        return original;
    }

    internal static void RestoreInstallPolicies(object?[] originalPolicies,string? userSid) {
        string[] paths = GetPaths(userSid);
        for(int i = 0;i<paths.Length && i<originalPolicies.Length;i++) {
            using RegistryKey key = GetHive(i).CreateSubKey(paths[i],true);
            if(originalPolicies[i] is object value) {
                key.SetValue(PolicyValue,value);
            }
            else {
                key.DeleteValue(PolicyValue,false);
            }
        }
    }

    // The machine's key first, then the user's hive (loaded under HKEY_USERS by its SID).
    private static string[] GetPaths(string? userSid) {
        return userSid==null ? new[] { PolicyKey } : new[] { PolicyKey,userSid+@"\"+PolicyKey };
    }

    private static RegistryKey GetHive(int index) {
        return index==0 ? Registry.LocalMachine : Registry.Users;
    }
}
