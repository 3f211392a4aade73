namespace FileScope.Presentation.ViewModels;

/// <summary>
/// The five report steps in page order; each value plus one is the step's number, so File is 0.
/// </summary>
public enum StepKey
{
    File,
    Content,
    Fingerprint,
    Signature,
    Origin
}
