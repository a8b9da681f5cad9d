using Galdezo.Json;

namespace Galdezo.Agent.Shared;

/// <summary>
/// A file or folder the user host made ready for upload: a temporary copy (a folder is zipped), the
/// name to upload it under, and which of the two it is.
/// </summary>
[JsonObject(MemberSerialization.OptOut)]
public sealed class PrepareUploadResult
{
    public enum FileType
    {
        File,
        Package
    }

    public string? TempPath { get; set; }
    public string? FileName { get; set; }
    public FileType Type { get; set; }
}
