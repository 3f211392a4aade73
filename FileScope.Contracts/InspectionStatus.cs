namespace FileScope.Contracts;

/// <summary>
/// Lists overall inspection outcomes: Completed is zero, and the other members name conditions such
/// as missing, locked or online-only files.
/// </summary>
public enum InspectionStatus
{
    Completed,
    NotFound,
    AccessDenied,
    InUse,
    NotAFile,
    InvalidPath,
    OnlineOnly,
    Failed
}
