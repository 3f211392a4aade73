namespace FileScope.Contracts;

/// <summary>
/// Lists broad kinds of file content for FileTypeResult.Category, with Other as the first,
/// zero-valued member.
/// </summary>
public enum FileTypeCategory
{
    Other,
    Executable,
    Script,
    Shortcut,
    Document,
    Archive,
    DiskImage,
    Image,
    Audio,
    Video,
    Font,
    Database,
    Text,
    SystemData
}
