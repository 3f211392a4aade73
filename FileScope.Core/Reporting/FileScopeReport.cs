/*
 * Copies inspection results from the contracts layer into immutable report records whose
 * properties serialize under snake_case JSON names. Each From factory copies its source object
 * field by field and turns status, source and problem values into text through ReportNames.
 * SignatureReport.From builds a nested SignerReport only when a signer is present and leaves every
 * other missing part null.
 */
using System.Text.Json.Serialization;
using FileScope.Contracts;

namespace FileScope.Core.Reporting;

/// <summary>
/// Extension may be null, while Expected is the check's list of accepted extensions, passed through
/// as the same list object.
/// </summary>
public sealed record ExtensionReport(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("extension")] string? Extension,
    [property: JsonPropertyName("expected")] IReadOnlyList<string> Expected,
    [property: JsonPropertyName("explanation")] string Explanation)
{
    internal static ExtensionReport From(ExtensionCheck check) => new(
        ReportNames.Extension(check.Status),
        check.Extension,
        check.ExpectedExtensions,
        check.Explanation);
}

/// <summary>
/// Sha256, BytesHashed and Detail are all nullable, so a hash report can carry only a status, and
/// no From factory is defined for this record.
/// </summary>
public sealed record HashReport(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("bytes_hashed")] long? BytesHashed,
    [property: JsonPropertyName("detail")] string? Detail);

public sealed record SignerReport(
    [property: JsonPropertyName("common_name")] string? CommonName,
    [property: JsonPropertyName("organization")] string? Organization,
    [property: JsonPropertyName("issuer")] string? Issuer,
    [property: JsonPropertyName("serial_number")] string? SerialNumber,
    [property: JsonPropertyName("thumbprint")] string? Thumbprint,
    [property: JsonPropertyName("not_before")] DateTimeOffset? NotBefore,
    [property: JsonPropertyName("not_after")] DateTimeOffset? NotAfter)
{
    internal static SignerReport From(SignerInfo signer) => new(
        signer.CommonName,
        signer.Organization,
        signer.Issuer,
        signer.SerialNumber,
        signer.Thumbprint,
        signer.NotBeforeUtc,
        signer.NotAfterUtc);
}

public sealed record SignatureReport(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("publisher")] string? Publisher,
    [property: JsonPropertyName("publisher_verified")] bool PublisherVerified,
    [property: JsonPropertyName("signer")] SignerReport? Signer,
    [property: JsonPropertyName("timestamp")] DateTimeOffset? Timestamp,
    [property: JsonPropertyName("catalog_path")] string? CatalogPath,
    [property: JsonPropertyName("problem")] string? Problem,
    [property: JsonPropertyName("error_code")] string? ErrorCode,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("revocation_checked")] bool RevocationChecked)
{
    /// <summary>
    /// PublisherVerified is true only when the status is Valid and the signer has a non-null
    /// publisher, so an unverified signature still shows its publisher but is flagged false.
    /// ErrorCode becomes 0x plus eight uppercase hex digits, so 255 reads 0x000000FF.
    /// </summary>
    internal static SignatureReport From(SignatureResult signature) => new(
        ReportNames.Signature(signature.Status),
        signature.Source is { } source ? ReportNames.SignatureSource(source) : null,
        signature.Signer?.Publisher,
        signature.Status == SignatureStatus.Valid && signature.Signer?.Publisher is not null,
        signature.Signer is { } signer ? SignerReport.From(signer) : null,
        signature.TimestampUtc,
        signature.CatalogPath,
        signature.Problem is { } problem ? ReportNames.Problem(problem) : null,
        signature.ErrorCode is { } code ? $"0x{code:X8}" : null,
        signature.Detail,
        RevocationChecked: false);
}
