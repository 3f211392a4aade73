namespace FileScope.Contracts;

/// <summary>
/// Lists the overall signature check outcomes for SignatureResult.Status, with NotChecked as the
/// zero default.
/// </summary>
public enum SignatureStatus
{
    NotChecked,
    Valid,
    NotSigned,
    Invalid,
    Untrusted,
    Unverifiable,
    Inaccessible,
    Unsupported
}
