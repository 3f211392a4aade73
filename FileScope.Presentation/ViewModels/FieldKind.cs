namespace FileScope.Presentation.ViewModels;

/// <summary>
/// How a field's value is presented: plain text, a fixed-width value, a path, a SHA-256 digest, an
/// address, or a block of several lines.
/// </summary>
public enum FieldKind
{
    Text,
    Mono,
    Path,
    Hash,
    Url,
    Block
}
