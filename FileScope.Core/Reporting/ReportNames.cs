/*
 * Turns each contract enum value into a fixed camelCase string for the JSON report. It uses one
 * switch expression per enum, with string literals, so renaming an enum member never changes the
 * output. A value with no arm reaches the discard arm and throws the exception built by Unmapped
 * instead of emitting a guessed name; that covers a newly added member or an integer cast to the
 * enum. Attributes works differently: it expands a flags value into a list of names from its own
 * bit table and never throws.
 */
using FileScope.Contracts;
using System.IO;

namespace FileScope.Core.Reporting;

/// <summary>Canonical JSON names derived from the contract vocabulary.</summary>
public static class ReportNames
{
    /// <summary>
    /// Called for failures such as notFound or inUse as well as completed; a status added to
    /// InspectionStatus without an arm here makes every report carrying it throw.
    /// </summary>
    public static string Status(InspectionStatus value) => value switch
    {
        InspectionStatus.Completed => "completed",
        InspectionStatus.NotFound => "notFound",
        InspectionStatus.AccessDenied => "accessDenied",
        InspectionStatus.InUse => "inUse",
        InspectionStatus.NotAFile => "notAFile",
        InspectionStatus.InvalidPath => "invalidPath",
        InspectionStatus.OnlineOnly => "onlineOnly",
        InspectionStatus.Failed => "failed",
        _ => throw Unmapped(value),
    };

    public static string Stability(ContentStability value) => value switch
    {
        ContentStability.NotRead => "notRead",
        ContentStability.Stable => "stable",
        ContentStability.NoChangeDetected => "noChangeDetected",
        ContentStability.Changed => "changed",
        _ => throw Unmapped(value),
    };

    public static string TypeStatus(FileTypeStatus value) => value switch
    {
        FileTypeStatus.Identified => "identified",
        FileTypeStatus.Ambiguous => "ambiguous",
        FileTypeStatus.Unrecognized => "unrecognized",
        FileTypeStatus.Empty => "empty",
        FileTypeStatus.Unavailable => "unavailable",
        _ => throw Unmapped(value),
    };

    /// <summary>
    /// Other is an ordinary arm, not a fallback: an undefined category throws instead of being
    /// reported as other.
    /// </summary>
    public static string Category(FileTypeCategory value) => value switch
    {
        FileTypeCategory.Other => "other",
        FileTypeCategory.Executable => "executable",
        FileTypeCategory.Script => "script",
        FileTypeCategory.Shortcut => "shortcut",
        FileTypeCategory.Document => "document",
        FileTypeCategory.Archive => "archive",
        FileTypeCategory.DiskImage => "diskImage",
        FileTypeCategory.Image => "image",
        FileTypeCategory.Audio => "audio",
        FileTypeCategory.Video => "video",
        FileTypeCategory.Font => "font",
        FileTypeCategory.Database => "database",
        FileTypeCategory.Text => "text",
        FileTypeCategory.SystemData => "systemData",
        _ => throw Unmapped(value),
    };

    public static string Confidence(IdentificationConfidence value) => value switch
    {
        IdentificationConfidence.Low => "low",
        IdentificationConfidence.Medium => "medium",
        IdentificationConfidence.High => "high",
        _ => throw Unmapped(value),
    };

    public static string Extension(ExtensionCheckStatus value) => value switch
    {
        ExtensionCheckStatus.Consistent => "consistent",
        ExtensionCheckStatus.Mismatch => "mismatch",
        ExtensionCheckStatus.NoExtension => "noExtension",
        ExtensionCheckStatus.NotAssessed => "notAssessed",
        _ => throw Unmapped(value),
    };

    public static string Hash(HashStatus value) => value switch
    {
        HashStatus.Computed => "computed",
        HashStatus.NotRequested => "notRequested",
        HashStatus.FileChanged => "fileChanged",
        HashStatus.Unavailable => "unavailable",
        _ => throw Unmapped(value),
    };

    public static string Signature(SignatureStatus value) => value switch
    {
        SignatureStatus.NotChecked => "notChecked",
        SignatureStatus.Valid => "valid",
        SignatureStatus.NotSigned => "notSigned",
        SignatureStatus.Invalid => "invalid",
        SignatureStatus.Untrusted => "untrusted",
        SignatureStatus.Unverifiable => "unverifiable",
        SignatureStatus.Inaccessible => "inaccessible",
        SignatureStatus.Unsupported => "unsupported",
        _ => throw Unmapped(value),
    };

    /// <summary>
    /// Inside ReportNames the simple name SignatureSource binds to this method, so the arms spell
    /// out the enum members with the full FileScope.Contracts prefix.
    /// </summary>
    public static string SignatureSource(SignatureSource value) => value switch
    {
        FileScope.Contracts.SignatureSource.Embedded => "embedded",
        FileScope.Contracts.SignatureSource.Catalog => "catalog",
        _ => throw Unmapped(value),
    };

    public static string Problem(SignatureProblem value) => value switch
    {
        SignatureProblem.Other => "other",
        SignatureProblem.ContentModified => "contentModified",
        SignatureProblem.MalformedSignature => "malformedSignature",
        SignatureProblem.UntrustedRoot => "untrustedRoot",
        SignatureProblem.IncompleteChain => "incompleteChain",
        SignatureProblem.ExplicitlyDistrusted => "explicitlyDistrusted",
        SignatureProblem.Expired => "expired",
        SignatureProblem.Revoked => "revoked",
        SignatureProblem.NotValidForCodeSigning => "notValidForCodeSigning",
        SignatureProblem.DisallowedByPolicy => "disallowedByPolicy",
        _ => throw Unmapped(value),
    };

    public static string MarkOfTheWeb(MarkOfTheWebStatus value) => value switch
    {
        MarkOfTheWebStatus.NotChecked => "notChecked",
        MarkOfTheWebStatus.Present => "present",
        MarkOfTheWebStatus.Absent => "absent",
        MarkOfTheWebStatus.Unsupported => "unsupported",
        MarkOfTheWebStatus.Unavailable => "unavailable",
        _ => throw Unmapped(value),
    };

    /// <summary>
    /// Only these five zone members have names, and any other SecurityZone value throws.
    /// </summary>
    public static string Zone(SecurityZone value) => value switch
    {
        SecurityZone.LocalMachine => "localMachine",
        SecurityZone.LocalIntranet => "localIntranet",
        SecurityZone.TrustedSites => "trustedSites",
        SecurityZone.Internet => "internet",
        SecurityZone.RestrictedSites => "restrictedSites",
        _ => throw Unmapped(value),
    };

    public static string Severity(FindingSeverity value) => value switch
    {
        FindingSeverity.Info => "info",
        FindingSeverity.Notice => "notice",
        FindingSeverity.Warning => "warning",
        _ => throw Unmapped(value),
    };

    public static string Area(FindingArea value) => value switch
    {
        FindingArea.File => "file",
        FindingArea.Name => "name",
        FindingArea.Type => "type",
        FindingArea.Extension => "extension",
        FindingArea.Hash => "hash",
        FindingArea.Signature => "signature",
        FindingArea.MarkOfTheWeb => "markOfTheWeb",
        _ => throw Unmapped(value),
    };

    /// <summary>
    /// Each table entry is tested on its own, so the result lists every set bit in table order. For
    /// example, Hidden | System | Archive is 0x2 | 0x4 | 0x20 = 0x26 and gives hidden, system,
    /// archive. Bits absent from the table, such as 0x8, are dropped without error.
    /// </summary>
    public static IReadOnlyList<string> Attributes(FileAttributes attributes)
    {
        (uint Bit, string Name)[] mapping =
        [
            (0x1, "readOnly"), (0x2, "hidden"), (0x4, "system"), (0x10, "directory"),
            (0x20, "archive"), (0x40, "device"), (0x80, "normal"), (0x100, "temporary"),
            (0x200, "sparseFile"), (0x400, "reparsePoint"), (0x800, "compressed"),
            (0x1000, "offline"), (0x2000, "notContentIndexed"), (0x4000, "encrypted"),
            (0x8000, "integrityStream"), (0x20000, "noScrubData"), (0x40000, "recallOnOpen"),
            (0x80000, "pinned"), (0x100000, "unpinned"), (0x400000, "recallOnDataAccess"),
        ];
        // The cast to uint lets each bit be masked against the table's uint values without enum
        // arithmetic.
        var value = (uint)attributes;
        // A value of zero sets no bits and yields an empty array; the result is always a new
        // array, never null.
        return mapping.Where(entry => (value & entry.Bit) != 0).Select(entry => entry.Name).ToArray();
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so each switch can write throw Unmapped(value)
    /// as its discard arm. For an undefined value cast from 42 the message reads
    /// InspectionStatus.42 has no JSON name., because the enum's ToString prints the number.
    /// </summary>
    private static ArgumentOutOfRangeException Unmapped<T>(T value) where T : struct, Enum
        => new(nameof(value), value, $"{typeof(T).Name}.{value} has no JSON name.");
}
