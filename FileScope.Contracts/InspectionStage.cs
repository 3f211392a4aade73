namespace FileScope.Contracts;

/// <summary>
/// Lists the progress stages, declared in order from opening through metadata, type, hashing and
/// signature to the web marker.
/// </summary>
public enum InspectionStage
{
    Opening,
    ReadingMetadata,
    IdentifyingType,
    Hashing,
    VerifyingSignature,
    ReadingMarkOfTheWeb
}
