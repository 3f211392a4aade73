/*
 * Turns a finished FileInspectionResult into the ordered list of findings a user sees. Build
 * always adds the file-status and file-name findings, and adds the content-based findings (type,
 * extension, hash, signature, Mark-of-the-Web) only when the inspection status is Completed.
 * RunsCode is worked out once in Build and passed to both the type and the signature sections, so
 * they agree on whether the file runs code. Every section appends through Add into one shared
 * list, and Build sorts that list by descending severity while keeping insertion order among
 * findings of equal severity.
 */
using FileScope.Contracts;
using FileScope.Core.Assessment;

namespace FileScope.Core.Inspection;

// Turns collected measurements into findings.
//
// This class only maps measurements to findings. It must not read files, calculate
// hashes, query signatures or write files, and it must not change signature or type
// results.
public static class FindingsBuilder
{
    /// <summary>
    /// Throws ArgumentNullException for a null result and returns a new array. For example, if the
    /// list holds an Info finding, then Warning A, then Warning B, the result is A, B, then the
    /// Info finding: higher FindingSeverity values come first, and ties stay in the order the
    /// sections added them.
    /// </summary>
    public static IReadOnlyList<InspectionFinding> Build(FileInspectionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var findings = new List<InspectionFinding>();

        AddFileFindings(result, findings);
        AddNameFindings(result.Metadata, findings);

        // Content findings only describe content that was actually read; when that
        // was not possible, the rest of the assessment would be a guess from the name
        // alone and would repeat what the notice above already says.
        if (result.Status == InspectionStatus.Completed)
        {
            // Computed once so the "runs-code" type finding and the "not-signed" signature finding
            // use the same judgement.
            var runsCode = RunsCode(result.Type);
            AddTypeFindings(result, runsCode, findings);
            AddExtensionFindings(result, findings);
            AddHashFindings(result.Hash, findings);
            AddSignatureFindings(result.Signature, runsCode, findings);
            AddMarkOfTheWebFindings(result.MarkOfTheWeb, findings);
        }

        // Each finding is paired with its position so the ThenBy tie-break can restore the
        // original order within one severity.
        return findings
            .Select((finding, index) => (finding, index))
            .OrderByDescending(entry => entry.finding.Severity)
            .ThenBy(entry => entry.index)
            .Select(entry => entry.finding)
            .ToArray();
    }

    /// <summary>
    /// False whenever no type was matched. Otherwise true for the Executable, Script and Shortcut
    /// categories, or for the type whose id is "reg-script" whatever its category. The `is ... or
    /// ...` pattern binds tighter than `||`, so the id test is a separate alternative.
    /// </summary>
    internal static bool RunsCode(FileTypeResult type) =>
        type.Match is { } match &&
        (match.Type.Category is FileTypeCategory.Executable
            or FileTypeCategory.Script
            or FileTypeCategory.Shortcut ||
         match.Type.Id == "reg-script"); // A registry script is imported by Windows itself (reg.exe), not just opened.

    /// <summary>
    /// Adds exactly one status-level finding for statuses other than Completed. For Completed it
    /// adds a stability finding only for Changed or NoChangeDetected, followed by any number of
    /// independent file-property findings.
    /// </summary>
    private static void AddFileFindings(FileInspectionResult result, List<InspectionFinding> findings)
    {
        // The fallback text is used only by the OnlineOnly and failure branches, which put the
        // detail into their explanation.
        var detail = result.StatusDetail ?? "No further detail is available.";
        var metadata = result.Metadata;
        switch (result.Status)
        {
            case InspectionStatus.Completed:
                switch (result.Stability)
                {
                    case ContentStability.Changed:
                        Add(findings, "content-changed", FindingSeverity.Warning, FindingArea.File,
                            "File changed during inspection",
                            "The file was modified while FileScope read it, so the results may mix two versions and no " +
                            "hash is reported. Inspect it again once whatever is writing to it has finished.");
                        break;

                    case ContentStability.NoChangeDetected:
                        Add(findings, "open-for-writing", FindingSeverity.Info, FindingArea.File,
                            "Another program is writing to the file",
                            "Another program had the file open for writing, so FileScope could not stop changes while " +
                            "reading. Its size and times did not change, which suggests, but cannot prove, that the " +
                            "results describe one version.");
                        break;
                }
                // The pattern test is false for a null size as well as for any non-zero size, so
                // an unknown size adds nothing.
                if (metadata.SizeBytes is 0)
                {
                    Add(findings, "empty-file", FindingSeverity.Info, FindingArea.File,
                        "Empty file",
                        "The file is 0 bytes long. It has no content to identify, hash meaningfully or sign.");
                }

                // The comparison with true is needed because the flag is nullable; an unknown
                // (null) value adds no finding.
                if (metadata.IsReparsePoint == true)
                {
                    // The code, title and explanation all switch on whether a link target is
                    // known. The target text goes through DisplayText.Escape before it is quoted.
                    Add(findings, metadata.LinkTarget is null ? "reparse-point" : "link",
                        FindingSeverity.Info, FindingArea.File,
                        metadata.LinkTarget is null ? "Special file-system entry" : "The path is a link",
                        metadata.LinkTarget is null
                            ? "The path is a reparse point (for example a cloud placeholder or a deduplicated file). " +
                              "FileScope inspected the content Windows returns for it."
                            : $"The path is a symbolic link or junction to \"{DisplayText.Escape(metadata.LinkTarget)}\". " +
                              "FileScope inspected the file it leads to, which is what a program opening this path reads.");
                }

                // Null and a count of 1 both fail the pattern, so only 2 or more names produce
                // this finding.
                if (metadata.HardLinkCount is > 1)
                {
                    Add(findings, "multiple-names", FindingSeverity.Info, FindingArea.File,
                        "File has several names",
                        $"The same file is reachable under {metadata.HardLinkCount} names (hard links). Changing it through " +
                        "any of them changes it everywhere.");
                }

                if (metadata.IsNetworkPath == true)
                {
                    Add(findings, "network-location", FindingSeverity.Info, FindingArea.File,
                        "On a network share",
                        "The file is on a network location. Other computers may change it at any time, and the share may " +
                        "not keep a Mark-of-the-Web.");
                }

                break;

            case InspectionStatus.OnlineOnly:
                Add(findings, "online-only", FindingSeverity.Info, FindingArea.File,
                    "Stored online only",
                    detail + " Reading it would make the cloud provider download it, so FileScope reported only what " +
                    "Windows knows without downloading.");
                break;

            default:
                Add(findings, "not-inspected", FindingSeverity.Warning, FindingArea.File,
                    StatusTitle(result.Status), detail);
                break;
        }
    }

    /// <summary>
    /// Statuses not listed, including any new ones, fall back to the generic title. Only the
    /// failure branch of AddFileFindings calls this.
    /// </summary>
    private static string StatusTitle(InspectionStatus status) => status switch
    {
        InspectionStatus.NotFound => "File not found",
        InspectionStatus.AccessDenied => "Access denied",
        InspectionStatus.InUse => "File in use",
        InspectionStatus.NotAFile => "Not a file",
        InspectionStatus.InvalidPath => "Path cannot be used",
        _ => "Inspection failed"
    };

    /// <summary>
    /// Runs for every status because it needs only the name, not the content. The four checks are
    /// independent, so one name can produce several findings.
    /// </summary>
    private static void AddNameFindings(FileMetadata metadata, List<InspectionFinding> findings)
    {
        var name = metadata.Name;

        var deceptive = FileNames.DeceptiveCharacters(name);
        if (deceptive.Count > 0)
        {
            // X4 sets a minimum of four hex digits: 0x202E becomes "U+202E", and a code point
            // above 0xFFFF such as 0x1F600 becomes "U+1F600" with no truncation.
            var listed = string.Join(", ", deceptive.Select(codePoint => $"U+{codePoint:X4}"));
            Add(findings, "deceptive-name-characters", FindingSeverity.Warning, FindingArea.Name,
                "Name contains invisible or reordering characters",
                $"The name contains {listed}. Such characters are invisible or change the order in which text is displayed, " +
                "so the name may look different from what it is; for example, a right-to-left override can make \"exe\" " +
                "display as \"gpj\". FileScope shows them as <U+…> markers.");
        }

        var hiddenExtension = FileNames.HiddenExtension(name);
        if (hiddenExtension is not null)
        {
            // The null-forgiving operators below assume that HiddenExtension returns non-null only
            // for names that also have a last extension. The two extensions are quoted joined
            // together with no separator between them.
            var lastExtension = FileNames.ExtensionOf(name);
            Add(findings, "double-extension", FindingSeverity.Warning, FindingArea.Name,
                "Name ends in two extensions",
                $"The name ends in \"{DisplayText.Escape(hiddenExtension)}{DisplayText.Escape(lastExtension!)}\". Windows uses only the last one, \"{DisplayText.Escape(lastExtension!)}\", and File Explorer hides known extensions by " +
                $"default, so the file may appear to be a \"{DisplayText.Escape(hiddenExtension)}\" file.");
        }

        if (FileNames.HasPaddingBeforeExtension(name))
        {
            Add(findings, "padded-name", FindingSeverity.Notice, FindingArea.Name,
                "Name contains a long run of spaces",
                "A long run of spaces can push the real extension out of view in narrow columns and dialogs.");
        }

        if (FileNames.EndsWithDotOrSpace(name))
        {
            Add(findings, "trailing-dot-or-space", FindingSeverity.Notice, FindingArea.Name,
                "Name ends in a dot or a space",
                "Most Windows programs silently remove a trailing dot or space when opening a file, so they may open " +
                "a different file with a similar name, or fail. FileScope inspected the file exactly as named.");
        }
    }

    /// <summary>
    /// The status switch adds at most one finding, and nothing for an Identified type with no
    /// alternatives. The runs-code finding that follows is independent of the status and depends
    /// only on runsCode and a present match.
    /// </summary>
    private static void AddTypeFindings(FileInspectionResult result, bool runsCode, List<InspectionFinding> findings)
    {
        var type = result.Type;
        switch (type.Status)
        {
            case FileTypeStatus.Unrecognized:
                Add(findings, "type-unrecognized", FindingSeverity.Info, FindingArea.Type,
                    "Format not recognised",
                    "FileScope does not recognise this format. Many legitimate data formats have no signature, so this " +
                    "says nothing about whether the file is safe.");
                break;

            case FileTypeStatus.Unavailable:
                Add(findings, "type-unavailable", FindingSeverity.Warning, FindingArea.Type,
                    "Content could not be read", type.Detail ?? "The start of the file could not be read, so its type is unknown.");
                break;

            case FileTypeStatus.Ambiguous:
                // Describe covers a null match, so an ambiguous result without a primary match
                // still reads "an unknown format".
                Add(findings, "type-ambiguous", FindingSeverity.Notice, FindingArea.Type,
                    "Content fits more than one format",
                    $"The content is valid as {Describe(type.Match)} and also as " +
                    $"{string.Join(" and ", type.Alternatives.Select(Describe))}. Different programs may treat it differently.");
                break;

            // The guard sends only Identified results with alternatives to this case; other
            // Identified results match no case.
            case FileTypeStatus.Identified when type.Alternatives.Count > 0:
                // Recognised, but the content also matches another format's signature. FileScope
                // cannot recognise every format, so the match may be a chance coincidence.
                Add(findings, "additional-format", FindingSeverity.Notice, FindingArea.Type,
                    "Contains another format's signature",
                    $"Besides {Describe(type.Match)}, the content also matches " +
                    $"{string.Join(" and ", type.Alternatives.Select(alternative => $"{alternative.Type.Name} ({alternative.Evidence.TrimEnd('.')})"))}. " +
                    "A file valid in two formats can be opened differently by different programs.");
                break;
        }

        // What the file does when it is opened, rather than what it is.
        if (runsCode && type.Match is { } match)
        {
            // Arms are tried in order, so an Executable or Shortcut match takes its own text even
            // if its id is "reg-script". Because runsCode is true here, the final arm covers
            // Script-category matches.
            var description = match.Type.Category switch
            {
                FileTypeCategory.Executable =>
                    $"The content is program code ({match.Type.Name}). Running it gives it the same access to your files and accounts as you have.",
                FileTypeCategory.Shortcut =>
                    "The content is a shortcut. Opening it starts whatever program or address it points to, possibly with arguments.",
                _ when match.Type.Id == "reg-script" =>
                    "Opening this file asks Windows to import its settings into the registry.",
                _ =>
                    $"The content is code for an interpreter or virtual machine ({match.Type.Name}). Running it gives it the same access as you have."
            };
            Add(findings, "runs-code", FindingSeverity.Notice, FindingArea.Type, "Can run code", description);
        }
    }

    /// <summary>
    /// Used for both the primary match and each alternative, so null becomes readable text instead
    /// of an empty name.
    /// </summary>
    private static string Describe(FileTypeMatch? match) => match?.Type.Name ?? "an unknown format";

    private static void AddExtensionFindings(FileInspectionResult result, List<InspectionFinding> findings)
    {
        // Only a Mismatch with a matched type produces a finding. Other extension statuses, or a
        // mismatch with no match, add nothing.
        if (result.Extension.Status is not ExtensionCheckStatus.Mismatch || result.Type.Match is not { } match)
        {
            return;
        }

        // Uses the same three categories as RunsCode but leaves out the "reg-script" special case,
        // so a mismatched registry script gets only Notice severity. The explanation is the
        // extension check's own text.
        var risky = match.Type.Category is FileTypeCategory.Executable or FileTypeCategory.Script or FileTypeCategory.Shortcut;
        Add(findings, "extension-mismatch", risky ? FindingSeverity.Warning : FindingSeverity.Notice,
            FindingArea.Extension, risky ? "Program code with a non-program extension" : "Extension does not match the content",
            result.Extension.Explanation);
    }

    /// <summary>
    /// A hash that could not be computed is the only case reported here; all other hash statuses
    /// add nothing.
    /// </summary>
    private static void AddHashFindings(HashResult hash, List<InspectionFinding> findings)
    {
        if (hash.Status is HashStatus.Unavailable)
        {
            Add(findings, "hash-unavailable", FindingSeverity.Warning, FindingArea.Hash,
                "Hash could not be calculated", hash.Detail ?? "The file could not be read completely.");
        }
    }

    private static void AddSignatureFindings(SignatureResult signature, bool runsCode, List<InspectionFinding> findings)
    {
        // Both suffixes begin with a space so they can be appended straight after a full sentence.
        // The claimed publisher is appended only for Invalid and Untrusted. The Windows detail is
        // appended for those two and also for Unverifiable and Inaccessible.
        var publisher = signature.Signer?.Publisher is { } claimed ? $" It claims to be signed by \"{DisplayText.Escape(claimed)}\", which cannot be relied on." : string.Empty;
        var problem = signature.Detail is null ? string.Empty : $" Windows reported: {signature.Detail}";

        switch (signature.Status)
        {
            case SignatureStatus.Valid:
                // A Valid signature builds its own publisher text rather than using the "cannot be
                // relied on" wording.
                var signedBy = signature.Signer?.Publisher is { } valid ? $"\"{DisplayText.Escape(valid)}\"" : "a publisher whose name could not be read";
                var catalog = signature.Source == SignatureSource.Catalog
                    ? " The signature comes from a Windows security catalog that lists this file, as is usual for parts of Windows."
                    : string.Empty;
                Add(findings, "signature-valid", FindingSeverity.Info, FindingArea.Signature, "Valid signature",
                    $"Signed by {signedBy}, and the signature matches the file.{catalog} It was verified offline against the " +
                    "certificates this computer trusts; revocation was not checked online. A valid signature tells you " +
                    "who published the file, not that it is safe.");
                break;

            case SignatureStatus.NotSigned:
                // Unsigned data files add nothing; only files that can run code get the notice.
                if (runsCode)
                {
                    Add(findings, "not-signed", FindingSeverity.Notice, FindingArea.Signature, "Not signed",
                        "This file can run code but carries no Authenticode signature, and no security catalog on this " +
                        "computer lists it, so there is no way to confirm who published it. Many legitimate programs " +
                        "are unsigned.");
                }
                break;

            case SignatureStatus.Invalid:
                Add(findings, "signature-invalid", FindingSeverity.Warning, FindingArea.Signature,
                    "Signature does not match the file",
                    (signature.Problem == SignatureProblem.ContentModified
                        ? "The file was changed after it was signed."
                        : "The file's signature is damaged or not a valid signature.") + publisher + problem);
                break;

            case SignatureStatus.Untrusted:
                Add(findings, "signature-untrusted", FindingSeverity.Warning, FindingArea.Signature,
                    "Signature not trusted", UntrustedReason(signature.Problem) + publisher + problem);
                break;

            case SignatureStatus.Unverifiable:
                Add(findings, "signature-unverifiable", FindingSeverity.Warning, FindingArea.Signature,
                    "Signature could not be checked",
                    "Windows could not reach a verdict on the signature, so FileScope cannot say whether the file is " +
                    "signed." + problem);
                break;

            case SignatureStatus.Inaccessible:
                Add(findings, "signature-inaccessible", FindingSeverity.Warning, FindingArea.Signature,
                    "Signature could not be read",
                    "The file could not be read for signature verification." + problem);
                break;
        }
    }

    /// <summary>
    /// A null or unlisted problem yields the generic sentence. Every specific text except the
    /// policy one states that the signature matches the file.
    /// </summary>
    private static string UntrustedReason(SignatureProblem? problem) => problem switch
    {
        SignatureProblem.UntrustedRoot =>
            "The signature matches the file, but its certificate does not lead to a root this computer trusts, as is " +
            "typical of self-signed certificates.",
        SignatureProblem.IncompleteChain =>
            "The signature matches the file, but its certificate chain could not be completed from what is on this " +
            "computer.",
        SignatureProblem.ExplicitlyDistrusted =>
            "The signature matches the file, but a certificate in its chain is explicitly marked as untrusted on this " +
            "computer.",
        SignatureProblem.Expired =>
            "The signature matches the file, but its certificate had expired or was not yet valid, and no trusted " +
            "timestamp shows it was signed while valid.",
        SignatureProblem.Revoked =>
            "The signature matches the file, but a certificate in its chain has been revoked.",
        SignatureProblem.NotValidForCodeSigning =>
            "The signature matches the file, but its certificate is not valid for signing code.",
        SignatureProblem.DisallowedByPolicy =>
            "This computer's security policy does not accept this signature.",
        _ => "The signature is present, but this computer does not trust it."
    };

    /// <summary>
    /// Under Present, the zone is tested before the zone id. An Internet or Restricted mark always
    /// yields "downloaded", even when its zone id is null. Other Present marks are reported as
    /// malformed when the id is missing and as an informational origin otherwise. Statuses not
    /// listed add nothing.
    /// </summary>
    private static void AddMarkOfTheWebFindings(MarkOfTheWebResult mark, List<InspectionFinding> findings)
    {
        switch (mark.Status)
        {
            case MarkOfTheWebStatus.Present:
                if (mark.Zone is SecurityZone.Internet or SecurityZone.RestrictedSites)
                {
                    // The property pattern rejects both a null and an empty URL, so no empty
                    // "downloaded from" sentence is produced.
                    var origin = mark.HostUrl is { Length: > 0 } url ? $" It was downloaded from \"{DisplayText.Escape(url, 300)}\"." : string.Empty;
                    Add(findings, "downloaded", FindingSeverity.Notice, FindingArea.MarkOfTheWeb,
                        mark.Zone == SecurityZone.Internet ? "Came from the internet" : "Came from a restricted site",
                        "Windows recorded that this file came from the " +
                        $"{(mark.Zone == SecurityZone.Internet ? "internet" : "Restricted sites zone")}.{origin} Windows and " +
                        "Office therefore treat it with extra caution (SmartScreen checks, Protected View). The address " +
                        "is as recorded by the program that saved the file.");
                }
                else if (mark.ZoneId is null)
                {
                    Add(findings, "mark-of-the-web-malformed", FindingSeverity.Notice, FindingArea.MarkOfTheWeb,
                        "Unreadable Mark-of-the-Web",
                        "The file has a Zone.Identifier stream, but it does not contain a valid zone. " + (mark.Detail ?? string.Empty));
                }
                else
                {
                    Add(findings, "mark-of-the-web", FindingSeverity.Info, FindingArea.MarkOfTheWeb,
                        "Origin recorded", $"Windows recorded that this file came from the {ZoneName(mark)} zone.");
                }
                break;

            case MarkOfTheWebStatus.Absent:
                Add(findings, "no-mark-of-the-web", FindingSeverity.Info, FindingArea.MarkOfTheWeb,
                    "No download origin recorded",
                    "The file has no Mark-of-the-Web. That does not mean it is trustworthy: many programs do not add " +
                    "one, it is lost when files are copied through some drives, archives and cloud folders, and it is " +
                    "easily removed.");
                break;

            case MarkOfTheWebStatus.Unsupported:
                Add(findings, "mark-of-the-web-unsupported", FindingSeverity.Info, FindingArea.MarkOfTheWeb,
                    "Drive cannot record origin",
                    "This drive's file system cannot store a Mark-of-the-Web, so whether the file came from the internet " +
                    "cannot be known from the file.");
                break;

            case MarkOfTheWebStatus.Unavailable:
                Add(findings, "mark-of-the-web-unavailable", FindingSeverity.Notice, FindingArea.MarkOfTheWeb,
                    "Mark-of-the-Web could not be read", mark.Detail ?? "The Zone.Identifier stream could not be read.");
                break;
        }
    }

    /// <summary>
    /// Public so other code can name a zone the same way. An unlisted zone shows its raw id: a
    /// ZoneId of 7 gives "unknown (7)", and a null id gives "unknown ()".
    /// </summary>
    public static string ZoneName(MarkOfTheWebResult mark) => mark.Zone switch
    {
        SecurityZone.LocalMachine => "Local computer",
        SecurityZone.LocalIntranet => "Local intranet",
        SecurityZone.TrustedSites => "Trusted sites",
        SecurityZone.Internet => "Internet",
        SecurityZone.RestrictedSites => "Restricted sites",
        _ => $"unknown ({mark.ZoneId})"
    };

    /// <summary>
    /// The single place findings are built, so every finding carries all five fields and is
    /// appended in call order, which is the order Build's tie-break keeps.
    /// </summary>
    private static void Add(
        List<InspectionFinding> findings, string code, FindingSeverity severity, FindingArea area,
        string title, string explanation) =>
        findings.Add(new InspectionFinding
        {
            Code = code,
            Severity = severity,
            Area = area,
            Title = title,
            Explanation = explanation
        });
}
