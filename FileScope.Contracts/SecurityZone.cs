namespace FileScope.Contracts;

/// <summary>
/// Lists the named security zones that MarkOfTheWebResult.Zone may hold beside the raw numeric
/// ZoneId.
/// </summary>
public enum SecurityZone
{
    LocalMachine,
    LocalIntranet,
    TrustedSites,
    Internet,
    RestrictedSites
}
