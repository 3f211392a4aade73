namespace FileScope.Contracts;

/// <summary>
/// Lists per-algorithm hash outcomes, separating computed values from skipped, changed-file and
/// unavailable cases.
/// </summary>
public enum HashStatus
{
    Computed,
    NotRequested,
    FileChanged,
    Unavailable
}
