/*
 * Holds the signing certificate's names, issuer, serial number, thumbprint and validity window.
 */
namespace FileScope.Contracts;

public sealed record SignerInfo
{
    public string? CommonName { get; init; }
    public string? Organization { get; init; }
    public string? Issuer { get; init; }
    public string? SerialNumber { get; init; }
    public string? Thumbprint { get; init; }
    public DateTimeOffset? NotBeforeUtc { get; init; }
    public DateTimeOffset? NotAfterUtc { get; init; }

    /// <summary>
    /// Prefers Organization and falls back to CommonName, so a signer with only a common name
    /// reports that name, and the result is null when both are missing.
    /// </summary>
    public string? Publisher => Organization ?? CommonName;
}
