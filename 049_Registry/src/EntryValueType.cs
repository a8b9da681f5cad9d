/// <summary>
/// The registry value types a .reg file writes; the numbers are the Windows REG_* codes, which
/// <see cref="Microsoft.Win32.RegistryValueKind"/> shares.
/// </summary>
internal enum EntryValueType
{
	REG_NONE = 0,
	REG_SZ = 1,
	REG_EXPAND_SZ = 2,
	REG_BINARY = 3,
	REG_DWORD = 4,
	REG_LINK = 6,
	REG_MULTI_SZ = 7,
	REG_QWORD = 11
}
