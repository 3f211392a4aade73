namespace FileScope.Contracts;

/// <summary>
/// Lists confidence levels for a type identification, ordered from Low at zero up to High.
/// </summary>
public enum IdentificationConfidence
{
    Low,
    Medium,
    High
}
