/*
 * Holds the downloaded-from-internet marker: a required status, the numeric ZoneId beside its
 * SecurityZone value, referrer and host URLs, writer package, app zone and raw marker text.
 */
namespace FileScope.Contracts;

public sealed record MarkOfTheWebResult
{
    public required MarkOfTheWebStatus Status { get; init; }
    public int? ZoneId { get; init; }
    public SecurityZone? Zone { get; init; }
    public string? ReferrerUrl { get; init; }
    public string? HostUrl { get; init; }
    public string? LastWriterPackageFamilyName { get; init; }
    public int? AppZoneId { get; init; }
    public string? RawContent { get; init; }
    public string? Detail { get; init; }
}
