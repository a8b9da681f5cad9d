/// <summary>What a .reg file entry does with its key or value: set it, or delete it ("-").</summary>
internal enum RegFileOperation
{
    AssumeTrue,
    Delete
}

/// <summary>The text encoding of a .reg file's binary string data: REGEDIT4 (ANSI) or version 5 (Unicode).</summary>
internal enum RegFileEncoding
{
    Ansi,
    Unicode
}
