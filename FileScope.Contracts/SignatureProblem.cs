namespace FileScope.Contracts;

/// <summary>
/// Lists specific reasons a signature failed, such as modified content, chain or trust faults,
/// expiry, revocation or policy, with Other first.
/// </summary>
public enum SignatureProblem
{
    Other,
    ContentModified,
    MalformedSignature,
    UntrustedRoot,
    IncompleteChain,
    ExplicitlyDistrusted,
    Expired,
    Revoked,
    NotValidForCodeSigning,
    DisallowedByPolicy
}
