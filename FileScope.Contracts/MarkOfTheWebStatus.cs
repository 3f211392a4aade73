namespace FileScope.Contracts;

/// <summary>
/// Lists the outcomes of reading the downloaded-from-internet marker, with NotChecked as the zero
/// default.
/// </summary>
public enum MarkOfTheWebStatus
{
    NotChecked,
    Present,
    Absent,
    Unsupported,
    Unavailable
}
