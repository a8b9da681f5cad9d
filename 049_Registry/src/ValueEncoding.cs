/// <summary>
/// How a .reg file stores the characters of hex(...) strings: two bytes each ("Windows Registry Editor
/// Version 5.00") or one ("REGEDIT4").
/// </summary>
internal enum ValueEncoding
{
	UNICODE = 0,
	ANSI = 1
}
