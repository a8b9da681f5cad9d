using Microsoft.Win32;
using System;
using System.Runtime.Versioning;

/// <summary>
/// Provides methods to suppress and restore soft error message boxes for all processes run with the current user and local machine user accounts.
/// </summary>
/// <remarks>https://learn.microsoft.com/de-de/windows/win32/win7appqual/preventing-hard-hangs-in-user-applications#-error-mode</remarks>
[SupportedOSPlatform("windows")]
internal sealed class RegistryPolicyBackup
{
	/// <summary>
	/// Helper function to set the value for an option and return its previous value.
	/// </summary>
	/// <param name="key">The registry key to manipulate.</param>
	/// <param name="valueName">The name of value in the specified registry key to </param>
	/// <param name="value">The new data for the registry value. Pass <see langword="null" /> to delete.</param>
	/// <returns>The current data for the registry value or <see langword="null" /> if the registry value does not exist.</returns>
	private static Object? SetRegistryValue(RegistryKey key, String valueName, Object? value)
	{
		var oldValue = key.GetValue(valueName);
		key.SetValue(valueName, value!);

		return oldValue;
	}

	/// <summary>
	/// Helper function to delete or set a registry value.
	/// </summary>
	/// <param name="key">The registry key to manipulate.</param>
	/// <param name="valueName">>The name of value in the specified registry key to </param>
	/// <param name="value">The new data for the registry value. Pass <see langword="null" /> to delete.</param>
	private static void RestoreRegistryValue(RegistryKey key, String valueName, Object? value)
	{
		if (value is null)
		{
			key.DeleteValue(valueName);
			return;
		}
		key.SetValue(valueName, value);
	}

	/// <summary>
	/// Suppress soft errors by modifying Windows registry. This method sets the policy value in the registry key to 1.
	/// </summary>
	/// <param name="user">Specifies the user's SID to apply these settings to. Pass <see langword="null" /> to only apply to the local machine.</param>
	/// <returns>An array containing the current values of the registry keys.</returns>
	internal static Object?[] CaptureRegistryState(String? user = null)
	{
		Object?[] reg = new Object[8];

		// Modify the registry for the local machine
		using (var europa = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting", RegistryKeyPermissionCheck.ReadWriteSubTree))
		{
			if (europa != null)
			{
				reg[0] = SetRegistryValue(europa, "DontShowUI", 1);
				reg[1] = SetRegistryValue(europa, "ForceQueue", 1);
				reg[2] = SetRegistryValue(europa, "DoReport", 1);
				reg[3] = SetRegistryValue(europa, "AutoApproveOSDumps", 1);
				reg[4] = SetRegistryValue(europa, "LoggingDisabled", 1);
				reg[5] = SetRegistryValue(europa, "ExceptionSupressionEnabled", 1);
				reg[6] = SetRegistryValue(europa, "ExceptionCallChainResult", 1);
			}
		}

		// Modify the registry for the specified user
		if (user != null)
		{
			using var europa = Registry.Users.OpenSubKey(user, true);
			if (europa != null)
			{
				using var ware = europa.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting", RegistryKeyPermissionCheck.ReadWriteSubTree);
				if (ware != null)
				{
					reg[7] = SetRegistryValue(ware, "DontShowUI", 1);
				}
			}
		}

		return reg;
	}

	/// <summary>
	/// Restore soft errors by modifying Windows registry.
	/// </summary>
	/// <param name="reg">An array containing the original values of the registry keys.</param>
	/// <param name="user">Specifies the user's SID to restore these settings for. Pass <see langword="null" /> to only restore for the local machine.</param>
	internal static void RestoreRegistryState(Object?[] reg, String? user = null)
	{
		using var europa = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting", true);

		RestoreRegistryValue(europa, "DontShowUI", reg[0]);
		RestoreRegistryValue(europa, "ForceQueue", reg[1]);
		RestoreRegistryValue(europa, "DoReport", reg[2]);
		RestoreRegistryValue(europa, "AutoApproveOSDumps", reg[3]);
		RestoreRegistryValue(europa, "LoggingDisabled", reg[4]);
		RestoreRegistryValue(europa, "ExceptionSupressionEnabled", reg[5]);
		RestoreRegistryValue(europa, "ExceptionCallChainResult", reg[6]);

		if (user != null)
		{
			using var ware = Registry.Users.OpenSubKey(user, true);
			if (ware != null)
			{
				using var extra = ware.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting", RegistryKeyPermissionCheck.ReadWriteSubTree);
				if (extra != null)
				{
					RestoreRegistryValue(extra, "DontShowUI", reg[7]);
				}
			}
		}
	}
}
