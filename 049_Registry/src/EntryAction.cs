/// <summary>
/// Whether a .reg file line adds (sets) a key or value, or removes it ("[-key]", "name"=-).
/// </summary>
internal enum EntryAction
{
	ADD,
	REMOVE
}
