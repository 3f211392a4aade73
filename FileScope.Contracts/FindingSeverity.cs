namespace FileScope.Contracts;

/// <summary>
/// Lists finding severities in ascending order, with Info at zero and Warning highest.
/// </summary>
public enum FindingSeverity
{
    Info,
    Notice,
    Warning
}
