/*
 * Records how the file's content was identified, including the category, MIME type, confidence,
 * the identifying source and matched signature, and how the extension compares with
 * CompatibleExtensions, which defaults to an empty list.
 */
namespace FileScope.Contracts;

public sealed partial record FileTypeResult
{
    public FileTypeCategory? Category { get; init; }
    public string? MimeType { get; init; }
    public IdentificationConfidence? Confidence { get; init; }
    public string? SourceName { get; init; }
    public string? SourceVersion { get; init; }
    public string? MatchedSignature { get; init; }
    public ExtensionCheckStatus? ExtensionCheck { get; init; }
    public IReadOnlyList<string> CompatibleExtensions { get; init; } = [];
}
