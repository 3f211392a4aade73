/*
 * Turns one engine inspection result into every piece of text the report page and the copied
 * report show, and does all the work in the constructor. Create checks its arguments and calls the
 * private constructor. The constructor fills the headline, mismatch sentence, banner, summary
 * paragraph, four stamps, findings and five steps from the same result, so all of them agree. Each
 * of those comes from a static helper that reads only the result and the ValueFormat. The shared
 * helpers are SignatureStamp, OriginStamp, ConfidenceWord, ZoneName, Article and Reveal, so the
 * short and long forms of a check use the same words and tone. Only PlainText is built later, on
 * first read, and cached.
 */
using System.Globalization;
using FileScope.Contracts;
using FileScope.Presentation.Formatting;

namespace FileScope.Presentation.ViewModels;

/// <summary>
/// Everything one inspection result can say, already put into the words
/// the user will read. Built once, when the inspection completes, and then
/// only bound to: the page does no formatting and no interpretation.
/// </summary>
public sealed class ReportViewModel
{
    /// <summary>
    /// The truth the application is permitted to state. It appears verbatim
    /// in the UI and in copied text.
    /// </summary>
    public const string ScopeStatement =
        "FileScope describes what this file is and what Windows can verify about it. It does not decide whether the file is safe.";

    /// <summary>
    /// Kept only so PlainText can pass the same formatting to ReportText.Build when it is first
    /// read; every other formatted value is produced in the constructor.
    /// </summary>
    private readonly ValueFormat _format;
    /// <summary>
    /// Null until PlainText is first read, then holds the built report so later reads return the
    /// same string without rebuilding it.
    /// </summary>
    private string? _plainText;

    /// <summary>
    /// Private so that Create, which rejects null arguments, is the only way in; the assignments
    /// below therefore never see a null result or format.
    /// </summary>
    private ReportViewModel(FileInspectionResult result, ValueFormat format)
    {
        Result = result;
        _format = format;

        FileMetadata metadata = result.Metadata;
        // The name is passed through DisplayText.Reveal with the same 4096 argument used
        // everywhere in this class, and a null return becomes an empty string, so FileName is
        // never null.
        FileName = DisplayText.Reveal(metadata.Name, 4096) ?? string.Empty;
        // Kept exactly as the engine reports it, without Reveal, because HasFullPath tests this
        // raw value; the printable form lives in DisplayPath.
        FullPath = metadata.FullPath;
        // Falls back to the path the user asked for when the engine resolved none, so the page
        // always has a location line to show.
        DisplayPath = DisplayText.Reveal(metadata.FullPath ?? result.RequestedPath, 4096)
            ?? string.Empty;
        // Checked on the raw name, before Reveal has changed anything, because the hidden
        // characters are what this flag reports.
        NameHasHiddenCharacters = DisplayText.ContainsHidden(metadata.Name);

        Headline = HeadlineOf(result);
        // The detail line comes only from a type match; Unrecognized, Empty or Unavailable results
        // have no match, so HeadlineDetail stays null and HasHeadlineDetail is false.
        string? description = result.Type.Match?.Details;
        HeadlineDetail = description is null
            ? null
            : DisplayText.Reveal(description, 4096);

        // SizeBytes is nullable; when the engine could not report a size the page shows a fixed
        // phrase instead of a number.
        SizeText = metadata.SizeBytes is long bytes ? format.ShortSize(bytes) : "Size unknown";
        MismatchText = MismatchOf(result);

        // BannerOf sets the tone through an out parameter, so the text and its tone always come
        // from the same branch.
        Banner = BannerOf(result, out Tone tone);
        BannerTone = tone;

        Summary = SummaryOf(result);
        Stamps = StampsOf(result);

        // Copied into an array here, so the findings are converted once and Findings.Count stays
        // fixed afterwards.
        Findings = [.. result.Findings.Select(FindingOf)];

        // StepsOf always returns exactly five steps in the same order, whatever the result holds.
        Steps = StepsOf(result, format);
        // Uses the start time and duration recorded by the engine, so the text describes that
        // inspection and not the moment the page was built.
        InspectedText = "Inspected " + format.Timestamp(result.StartedAtUtc) + " in " + format.Duration(result.Duration);
    }

    /// <summary>The engine's result.</summary>
    public FileInspectionResult Result { get; }

    /// <summary>The file name, clearly separated from the folder. Already made printable.</summary>
    public string FileName { get; }

    /// <summary>The resolved full path, when there is one, as the engine reports it.</summary>
    public string? FullPath { get; }

    /// <summary>
    /// The resolved full path, or the requested path when there is no resolved one.
    /// Already made printable.
    /// </summary>
    public string DisplayPath { get; }

    /// <summary>True when the name contains invisible or direction-changing characters.</summary>
    public bool NameHasHiddenCharacters { get; }

    /// <summary>The verdict, for example "PDF document", or what the content was found to be.</summary>
    public string Headline { get; }

    /// <summary>One supporting detail under the headline, when the match has one.</summary>
    public string? HeadlineDetail { get; }

    /// <summary>The file size, in short form.</summary>
    public string SizeText { get; }

    /// <summary>The mismatch, in prose, or null when the name agrees with the content.</summary>
    public string? MismatchText { get; }

    /// <summary>The state banner (not downloaded / changed while reading), or null.</summary>
    public string? Banner { get; }

    /// <summary>The banner's tone; only meaningful when <see cref="Banner"/> is not null.</summary>
    public Tone BannerTone { get; }

    /// <summary>What the inspection found, in one paragraph.</summary>
    public string Summary { get; }

    /// <summary>One line apiece for name, signature, origin and SHA-256.</summary>
    public IReadOnlyList<StampViewModel> Stamps { get; }

    /// <summary>The engine's findings, each with its tone and label.</summary>
    public IReadOnlyList<FindingViewModel> Findings { get; }

    /// <summary>The five checks in fixed order.</summary>
    public IReadOnlyList<StepViewModel> Steps { get; }

    /// <summary>When the inspection ran, and how long it took.</summary>
    public string InspectedText { get; }

    /// <summary>The whole-file SHA-256, or null when it was not calculated, or was withheld as not reliable.</summary>
    public string? Sha256
        => Result.Hash.Status == HashStatus.Computed ? Result.Hash.Sha256 : null;

    /// <summary>Whether a SHA-256 is available.</summary>
    public bool HasSha256
        => Sha256 is not null;

    /// <summary>Whether there is a resolved full path.</summary>
    public bool HasFullPath
        => !string.IsNullOrEmpty(FullPath);

    /// <summary>Whether the name does not match the content.</summary>
    public bool HasMismatch
        => MismatchText is not null;

    /// <summary>Whether there is a state banner to show.</summary>
    public bool HasBanner
        => Banner is not null;

    /// <summary>Whether there is a detail line under the headline.</summary>
    public bool HasHeadlineDetail
        => !string.IsNullOrEmpty(HeadlineDetail);

    /// <summary>Whether the inspection reported any findings.</summary>
    public bool HasFindings
        => Findings.Count > 0;

    /// <summary>True for an online-only cloud file: only what Windows records about it is shown.</summary>
    public bool IsOnlineOnly
        => Result.Status == InspectionStatus.OnlineOnly;

    /// <summary>
    /// The whole verdict, as one sentence: what accessibility technologies
    /// speak, so a screen reader hears the answer and not every row on the way.
    /// </summary>
    public string Announcement
    {
        // Made from properties the constructor already set, so the spoken sentence matches what
        // the page shows.
        get
        {
            // The leading space in each optional part lets them be joined straight after the
            // headline's full stop.
            string mismatch = HasMismatch ? " Its name does not match its content." : string.Empty;
            // Zero findings adds nothing, one uses the singular, and any other count uses the
            // plural, so "1 findings" never appears.
            string findings = Findings.Count switch
            {
                0 => string.Empty,
                1 => " 1 finding.",
                int count => $" {count} findings.",
            };

            // For example, a file x.pdf with headline "PDF document", a mismatch and two findings
            // reads: "Inspection complete. x.pdf: PDF document. Its name does not match its
            // content. 2 findings."
            return $"Inspection complete. {FileName}: {Headline}.{mismatch}{findings}";
        }
    }

    /// <summary>
    /// The plain-text report: shown in the report window and copied to the
    /// clipboard. Built once.
    /// </summary>
    public string PlainText
        => _plainText ??= ReportText.Build(this, _format);

    /// <summary>Builds the report for one successful inspection.</summary>
    /// <param name="result">The engine's result.</param>
    /// <param name="format">How values read on this computer.</param>
    public static ReportViewModel Create(FileInspectionResult result, ValueFormat format)
    {
        // Both checks run before construction, so the constructor and every helper can read result
        // and format without null checks of their own.
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(format);

        // No caching happens here: each call builds a new model with its own PlainText cache.
        return new ReportViewModel(result, format);
    }

    /// <summary>The verdict: the identified format, else a plain description of what the content was found to be.</summary>
    internal static string HeadlineOf(FileInspectionResult result)
    {
        // Match and Alternatives are read from the same type result whose Status picks the branch
        // below.
        FileTypeResult type = result.Type;

        // Arms are tried in order. Ambiguous with alternatives must come before plain Ambiguous;
        // an Identified or Ambiguous status without a match falls through to "Type not
        // determined". For example, Ambiguous with match "ZIP archive" and first alternative "JAR
        // archive" gives "ZIP archive, or possibly JAR archive"; only the first alternative is
        // named.
        return type.Status switch
        {
            FileTypeStatus.Identified when type.Match is { } match => Reveal(match.Type.Name),
            FileTypeStatus.Ambiguous when type.Match is { } match && type.Alternatives.Count > 0
                => Reveal(match.Type.Name) + ", or possibly " + Reveal(type.Alternatives[0].Type.Name),
            FileTypeStatus.Ambiguous when type.Match is { } match => Reveal(match.Type.Name),
            FileTypeStatus.Unrecognized => "Unrecognised content",
            FileTypeStatus.Empty => "Empty file",
            FileTypeStatus.Unavailable
                => result.Status == InspectionStatus.OnlineOnly
                    ? "Content not downloaded"
                    : "Content not read",
            _ => "Type not determined",
        };
    }

    /// <summary>
    /// Returns null unless the extension check says Mismatch, so HasMismatch follows that status
    /// exactly.
    /// </summary>
    private static string? MismatchOf(FileInspectionResult result)
    {
        // Consistent, NoExtension and NotAssessed all count as "no mismatch" here.
        if (result.Extension.Status != ExtensionCheckStatus.Mismatch)
        {
            return null;
        }

        // The extension comes from the check first, then from the metadata, and if neither has one
        // the sentence uses the words "its extension" so it still reads correctly.
        string extension = Reveal(result.Extension.Extension ?? result.Metadata.Extension ?? "its extension");
        // The match can be null even on a mismatch; the sentence then says the content is
        // "something else" and does not guess a type.
        FileTypeMatch? match = result.Type.Match;
        // Article picks "a" or "an" from the revealed type name, e.g. "an ELF executable" or "a
        // PDF document".
        string content = match is null ? "something else" : Article(Reveal(match.Type.Name));

        // A sentence the user can act on without knowing what an extension is.
        return "The name ends in " + extension + ", but the content is " + content + ".";
    }

    /// <summary>
    /// At most one banner is shown, and the checks run in priority order.
    /// </summary>
    private static string? BannerOf(FileInspectionResult result, out Tone tone)
    {
        // Tested first: for an online-only file nothing was read, so a change-while-reading banner
        // could not apply and is never shown.
        if (result.Status == InspectionStatus.OnlineOnly)
        {
            tone = Tone.Info;
            return "This is an online-only cloud file. FileScope did not download it, so only what Windows records about the file is shown. You can let the cloud provider download it and inspect it again.";
        }

        // Only the Changed stability gets a banner; Stable and NoChangeDetected are explained
        // inside the File step instead.
        if (result.Stability == ContentStability.Changed)
        {
            tone = Tone.Warning;
            return "The file changed while FileScope was reading it. The SHA-256 is withheld, and the identified type may describe a version that no longer exists. Inspect it again when nothing is writing to it.";
        }

        // Neutral is set only so the out parameter is assigned; BannerTone is meaningful only
        // while Banner is not null.
        tone = Tone.Neutral;
        return null;
    }

    /// <summary>The page's summary, built from the same results as everything else.</summary>
    internal static string SummaryOf(FileInspectionResult result)
    {
        // Each check adds at most one sentence, in the fixed order type, name, signature, origin;
        // checks that add nothing leave no gap because the parts are joined with single spaces.
        List<string> parts = [];

        FileTypeResult type = result.Type;
        // The when clauses matter: an Identified or Ambiguous status without a match falls to the
        // default sentence rather than naming a type.
        switch (type.Status)
        {
            // ConfidenceWord gives the one-word form, e.g. "FileScope identified the content as a
            // PDF document (high confidence)."
            case FileTypeStatus.Identified when type.Match is { } match:
                parts.Add("FileScope identified the content as " + Article(Reveal(match.Type.Name)) + " (" + ConfidenceWord(match.Confidence) + " confidence).");
                break;
            case FileTypeStatus.Ambiguous when type.Match is { } match:
                parts.Add("The content fits more than one format; the most likely is " + Article(Reveal(match.Type.Name)) + ".");
                break;
            case FileTypeStatus.Unrecognized:
                parts.Add("FileScope could not match the content to a format it knows. That is common and says nothing about whether the file is safe.");
                break;
            case FileTypeStatus.Empty:
                parts.Add("The file is empty: it contains no data.");
                break;
            // The same type status has two wordings, chosen by whether the whole inspection was
            // online-only or the read failed for another reason.
            case FileTypeStatus.Unavailable:
                parts.Add(result.Status == InspectionStatus.OnlineOnly
                    ? "The content was not read, because the file is only stored online."
                    : "The content could not be read, so its type is unknown.");
                break;
            default:
                parts.Add("The type of the content could not be determined.");
                break;
        }

        // NotAssessed and any unknown status add no sentence; "Its name fits that" relies on the
        // type sentence before it having named a type.
        switch (result.Extension.Status)
        {
            case ExtensionCheckStatus.Consistent:
                parts.Add("Its name fits that.");
                break;
            case ExtensionCheckStatus.Mismatch:
                // Uses the same fallback order as MismatchOf, but ends in "an extension" because
                // the words follow "ends in" in a longer sentence.
                parts.Add("Its name ends in " + Reveal(result.Extension.Extension ?? result.Metadata.Extension ?? "an extension") + ", which this kind of content does not normally use. Windows chooses how to open a file by its name, so opening it may not do what the name suggests.");
                break;
            case ExtensionCheckStatus.NoExtension:
                parts.Add("Its name has no extension.");
                break;
        }

        // Only the verdicts a user can act on are summarised here; unknown statuses get one
        // generic sentence.
        SignatureResult signature = result.Signature;
        switch (signature.Status)
        {
            case SignatureStatus.Valid:
                string? publisher = signature.Signer?.Publisher;
                parts.Add(publisher is null
                    ? "It carries a valid signature, verified offline, but the certificate names no publisher."
                    : "It is signed by " + Reveal(publisher) + ", and Windows verified the signature offline.");
                break;
            case SignatureStatus.NotSigned:
                parts.Add("It is not signed, so FileScope cannot say who made it.");
                break;
            case SignatureStatus.Invalid:
                parts.Add("It carries a signature that does not verify, so the name in it is not confirmed.");
                break;
            case SignatureStatus.Untrusted:
                parts.Add("Its signature matches the file, but this computer does not trust the certificate behind it.");
                break;
            // NotChecked and Unsupported add nothing because the Signature step already explains
            // them.
            case SignatureStatus.NotChecked:
            case SignatureStatus.Unsupported:
                // Reported as a step, not repeated here.
                break;
            default:
                parts.Add("Its signature could not be checked.");
                break;
        }

        // Only Present, Absent and Unsupported say anything; Unavailable and NotChecked are left to
        // the Origin step.
        MarkOfTheWebResult mark = result.MarkOfTheWeb;
        if (mark.Status == MarkOfTheWebStatus.Present)
        {
            // Zone is nullable. Any non-null zone that is neither Internet nor RestrictedSites is
            // named through ZoneName; with no zone, a raw ZoneId is quoted as it stands, and with
            // neither the sentence says the zone could not be read.
            parts.Add(mark.Zone switch
            {
                SecurityZone.Internet => "Windows recorded that it came from the internet.",
                SecurityZone.RestrictedSites => "Windows recorded that it came from a site in the Restricted sites zone.",
                SecurityZone zone => "Windows recorded its origin as the " + ZoneName(zone) + " zone.",
                null when mark.ZoneId is { } code
                    => string.Create(CultureInfo.InvariantCulture, $"It carries a Mark-of-the-Web with zone {code}, which is not a standard zone."),
                null => "It carries a Mark-of-the-Web, but the zone in it could not be read.",
            });
        }
        else if (mark.Status is MarkOfTheWebStatus.Absent or MarkOfTheWebStatus.Unsupported)
        {
            // Absent and Unsupported read the same here; the Origin step is where they are told
            // apart.
            parts.Add("There is no record of where it came from.");
        }

        // Sentences are joined with single spaces into one paragraph; since the type switch always
        // adds one, the result is never empty.
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Always four stamps, in the order Name, Signature, Origin, SHA-256, so the page and the
    /// copied text can rely on their positions.
    /// </summary>
    private static List<StampViewModel> StampsOf(FileInspectionResult result)
    {
        // The Name stamp opens the list so the remaining stamps can be appended in order; statuses
        // this code does not know become "Unknown result" instead of throwing.
        List<StampViewModel> stamps =
        [
            result.Extension.Status switch
            {
                ExtensionCheckStatus.Consistent => new StampViewModel("Name", "Matches the content", Tone.Success),
                ExtensionCheckStatus.Mismatch => new StampViewModel("Name", "Does not match the content", Tone.Warning),
                ExtensionCheckStatus.NoExtension => new StampViewModel("Name", "No extension", Tone.Neutral),
                ExtensionCheckStatus.NotAssessed => new StampViewModel("Name", "Not compared", Tone.Neutral),
                _ => new StampViewModel("Name", "Unknown result", Tone.Neutral),
            },
        ];

        (string signatureLine, Tone signatureTone) = SignatureStamp(result.Signature);
        // The Signature and Origin lines come from SignatureStamp and OriginStamp, which the
        // matching steps also use for their status, so a stamp and its step never disagree.
        stamps.Add(new StampViewModel("Signature", signatureLine, signatureTone));

        (string originLine, Tone originTone) = OriginStamp(result.MarkOfTheWeb);
        stamps.Add(new StampViewModel("Origin", originLine, originTone));

        // Only FileChanged gets a warning tone, because that hash was not kept when the file
        // changed while being read.
        stamps.Add(result.Hash.Status switch
        {
            HashStatus.Computed => new StampViewModel("SHA-256", "Calculated", Tone.Neutral),
            HashStatus.FileChanged => new StampViewModel("SHA-256", "Withheld: file changed", Tone.Warning),
            HashStatus.NotRequested => new StampViewModel("SHA-256", "Not calculated", Tone.Neutral),
            HashStatus.Unavailable => new StampViewModel("SHA-256", "Not available", Tone.Neutral),
            _ => new StampViewModel("SHA-256", "Unknown result", Tone.Neutral),
        });

        // The concrete List is returned as the read-only Stamps property and is not changed
        // afterwards.
        return stamps;
    }

    /// <summary>
    /// Shared by the Signature stamp and the Signature step's status line. Valid with a publisher
    /// must come before plain Valid; e.g. publisher "Contoso Ltd" gives "Valid · Contoso Ltd" with
    /// a success tone. Only Invalid is Danger and only Untrusted is Warning.
    /// </summary>
    internal static (string Line, Tone Tone) SignatureStamp(SignatureResult signature)
        => signature.Status switch
        {
            SignatureStatus.Valid when signature.Signer?.Publisher is { } publisher
                => ("Valid · " + Reveal(publisher), Tone.Success),
            SignatureStatus.Valid => ("Valid", Tone.Success),
            SignatureStatus.NotSigned => ("Not signed", Tone.Neutral),
            SignatureStatus.Invalid => ("Invalid", Tone.Danger),
            SignatureStatus.Untrusted => ("Not trusted on this computer", Tone.Warning),
            SignatureStatus.Unverifiable => ("Could not be verified", Tone.Neutral),
            SignatureStatus.Inaccessible => ("Could not be read", Tone.Neutral),
            SignatureStatus.Unsupported => ("Not applicable to this format", Tone.Neutral),
            SignatureStatus.NotChecked => ("Not checked", Tone.Neutral),
            _ => ("Unknown result", Tone.Neutral),
        };

    /// <summary>
    /// Shared by the Origin stamp and the Origin step. The three Present arms go from most to least
    /// specific: a known zone, then only a raw ZoneId, then neither. Among zones, only
    /// RestrictedSites gets a warning tone; Internet is Info, and the rest are named through
    /// ZoneName with a neutral tone.
    /// </summary>
    internal static (string Line, Tone Tone) OriginStamp(MarkOfTheWebResult mark)
        => mark.Status switch
        {
            MarkOfTheWebStatus.Present when mark.Zone is { } zone =>
                zone switch
                {
                    SecurityZone.Internet => ("From the internet", Tone.Info),
                    SecurityZone.RestrictedSites => ("From a restricted site", Tone.Warning),
                    _ => ("Zone: " + ZoneName(zone), Tone.Neutral),
                },
            MarkOfTheWebStatus.Present when mark.ZoneId is { } code
                => (string.Create(CultureInfo.InvariantCulture, $"Zone {code} (not standard)"), Tone.Neutral),
            MarkOfTheWebStatus.Present => ("Marked, zone unreadable", Tone.Neutral),
            MarkOfTheWebStatus.Absent => ("No Mark-of-the-Web", Tone.Neutral),
            MarkOfTheWebStatus.Unsupported => ("Drive cannot record it", Tone.Neutral),
            MarkOfTheWebStatus.Unavailable => ("Could not be read", Tone.Neutral),
            MarkOfTheWebStatus.NotChecked => ("Not checked", Tone.Neutral),
            _ => ("Unknown result", Tone.Neutral),
        };

    /// <summary>Turns one finding into the words, tone and label the page shows.</summary>
    internal static FindingViewModel FindingOf(InspectionFinding finding)
        => finding.Severity switch
        {
            FindingSeverity.Warning => new FindingViewModel(finding.Code, Reveal(finding.Title), Reveal(finding.Explanation), Tone.Warning, "Worth a careful look"),
            FindingSeverity.Notice => new FindingViewModel(finding.Code, Reveal(finding.Title), Reveal(finding.Explanation), Tone.Info, "Worth knowing"),
            FindingSeverity.Info => new FindingViewModel(finding.Code, Reveal(finding.Title), Reveal(finding.Explanation), Tone.Neutral, "Background"),
            _ => new FindingViewModel(finding.Code, Reveal(finding.Title), Reveal(finding.Explanation), Tone.Neutral, "Note"),
        };

    /// <summary>
    /// The order here is the order on the page and in StepKey; OriginStep needs no format because
    /// it shows no sizes or times.
    /// </summary>
    private static StepViewModel[] StepsOf(FileInspectionResult result, ValueFormat format)
        =>
        [
            FileStep(result, format),
            ContentStep(result, format),
            FingerprintStep(result, format),
            SignatureStep(result, format),
            OriginStep(result),
        ];

    /// <summary>
    /// Builds the rows about the file itself; a row is added only when the engine reported that
    /// value, except Name, Location and Size, which always appear.
    /// </summary>
    private static StepViewModel FileStep(FileInspectionResult result, ValueFormat format)
    {
        FileMetadata metadata = result.Metadata;
        // The Name row comes first and is always present; its note appears only when the raw name
        // holds hidden characters.
        List<FieldViewModel> fields =
        [
            new FieldViewModel("Name", Reveal(metadata.Name))
            {
                // ContainsHidden is checked on the raw name, as in the constructor, so this note
                // and NameHasHiddenCharacters agree.
                Kind = FieldKind.Path,
                Note = DisplayText.ContainsHidden(metadata.Name)
                    ? "The name contains invisible or direction-changing characters, shown here as ⟨U+…⟩. They can make a name look different from what it is."
                    : null,
            },
        ];

        // With a resolved path the row can be copied; CopyText holds the raw path so the clipboard
        // gets the real path, not the revealed display form.
        if (metadata.FullPath is { } fullPath)
        {
            fields.Add(new FieldViewModel("Location", Reveal(fullPath))
            {
                Kind = FieldKind.Path,
                CopyText = fullPath,
                CopyLabel = "Copy full path",
                CopiedMessage = "Copied the full path.",
            });
        }
        else
        {
            // With no resolved path the requested path is shown without a copy action, and a note
            // says it was not resolved.
            fields.Add(new FieldViewModel("Location", Reveal(result.RequestedPath))
            {
                Kind = FieldKind.Path,
                Note = "As requested; Windows did not resolve it to a full path.",
            });
        }

        // The mono font is used only for a real number; the "Not reported" text uses the normal
        // text kind.
        fields.Add(new FieldViewModel("Size", metadata.SizeBytes is long size ? format.Size(size) : "Not reported")
        {
            Kind = metadata.SizeBytes is null ? FieldKind.Text : FieldKind.Mono,
        });

        // Each AddTimestamp call adds a row only when that time is known, so missing times leave
        // no empty rows.
        AddTimestamp(fields, "Modified", metadata.LastModifiedUtc, format, null);
        // Only Modified has no note; the other three explain why their times can mislead.
        AddTimestamp(fields, "Created", metadata.CreatedUtc, format, "When the file was created on this drive; copying or extracting a file gives it a new creation time.");
        AddTimestamp(
            fields,
            "Accessed",
            metadata.LastAccessedUtc,
            format,
            "Read before FileScope opened the file. Windows may update this time late or not at all.");
        AddTimestamp(fields, "Changed", metadata.MetadataChangedUtc, format, "Last change to the content or to the name, attributes or permissions.");

        // AttributeText turns the flags into names, for example "Read-only, Archive".
        if (metadata.Attributes is { } attributes)
        {
            fields.Add(new FieldViewModel("Attributes", AttributeText(attributes)));
        }

        // IsReparsePoint is a nullable bool; comparing with true treats null the same as false.
        if (metadata.IsReparsePoint == true)
        {
            fields.Add(new FieldViewModel("Link", metadata.LinkTarget is null
                ? "The path is a reparse point (a link, junction or cloud placeholder)"
                : "Leads to " + Reveal(metadata.LinkTarget))
            {
                Kind = metadata.LinkTarget is null ? FieldKind.Text : FieldKind.Path,
                Note = metadata.LinkTarget is null ? null : "The content, size and dates are those of the file the link leads to.",
            });
        }

        // A count of one is the normal case and is not shown; only two or more names get a row.
        if (metadata.HardLinkCount is int names && names > 1)
        {
            fields.Add(new FieldViewModel("Names", format.Number(names) + " names (hard links) refer to this same file"));
        }

        // Four cases: file system and network, e.g. "NTFS on a network share"; network only; file
        // system only; neither, which gives null and no row.
        string? drive = (metadata.FileSystem, metadata.IsNetworkPath) switch
        {
            ({ } system, true) => Reveal(system) + " on a network share",
            (_, true) => "A network share",
            ({ } system, _) => Reveal(system),
            (_, _) => null,
        };

        // When neither the file system nor the network flag is known, no Drive row is added.
        if (drive is not null)
        {
            fields.Add(new FieldViewModel("Drive", drive));
        }

        // A local function that reads the metadata, fields and format from the enclosing method,
        // so the step is built after every row above has been added.
        StepViewModel StepOf()
        {
            // The File step is always Done with a neutral "Read" status; the headline is the name
            // with the short size after it, or just the name and a full stop when the size is
            // unknown.
            return new StepViewModel(StepKey.File, StepState.Done, "Read", Tone.Neutral)
            {
                Headline = Reveal(metadata.Name) + (metadata.SizeBytes is { } bytes ? ", " + format.ShortSize(bytes) + "." : "."),
                Fields = fields,
                // Set from the read's stability; any other stability leaves the explanation null,
                // so no paragraph is shown.
                Explanation = result.Stability switch
                {
                    ContentStability.Stable => "FileScope stopped other programs from writing to the file while it read it, so every result below describes one version of it.",
                    ContentStability.NoChangeDetected => "Another program had the file open for writing, so FileScope had to allow writes while reading. Its size and times were the same before and after, which is good but not conclusive evidence that it did not change.",
                    ContentStability.Changed => "The file changed while FileScope read it. The results below may mix two versions of it.",
                    _ => null,
                },
            };
        }

        // The local function is called once, and its step is this method's result.
        return StepOf();
    }

    /// <summary>
    /// Describes what the bytes are and how the name compares with them; the step's status, tone
    /// and headline come from the type status, and a mismatch changes them afterwards.
    /// </summary>
    private static StepViewModel ContentStep(FileInspectionResult result, ValueFormat format)
    {
        FileTypeResult type = result.Type;
        ExtensionCheck extension = result.Extension;
        List<FieldViewModel> fields = [];

        // The Type, Evidence and Confidence rows exist only when there is a match; Details and
        // Media type are added only when the match has them.
        if (type.Match is { } match)
        {
            fields.Add(new FieldViewModel("Type", Reveal(match.Type.Name)) { Note = CategoryText(match.Type.Category) });
            fields.Add(new FieldViewModel("Evidence", Reveal(match.Evidence)));
            fields.Add(new FieldViewModel("Confidence", ConfidenceText(match.Confidence)));

            if (match.Details is { } details)
            {
                fields.Add(new FieldViewModel("Details", Reveal(details)));
            }

            if (match.Type.MediaType is { } mediaType)
            {
                fields.Add(new FieldViewModel("Media type", Reveal(mediaType)) { Kind = FieldKind.Mono });
            }
        }

        // Each alternative gets its own "Also fits" row, with its evidence as the note, so every
        // alternative is listed, not just the first one the headline names.
        foreach (FileTypeMatch alternative in type.Alternatives)
        {
            fields.Add(new FieldViewModel("Also fits", Reveal(alternative.Type.Name) + " (" + ConfidenceWord(alternative.Confidence) + " confidence)")
            {
                Note = Reveal(alternative.Evidence),
            });
        }

        // Zero bytes examined, as with an empty or unread file, adds no row.
        if (type.BytesExamined > 0)
        {
            fields.Add(new FieldViewModel("Examined", "The first " + format.Size(type.BytesExamined)) { Kind = FieldKind.Mono });
        }

        // The Extension row is always shown; "None" uses the text kind and a real extension uses
        // mono. The note comes from ExtensionVerdict.
        fields.Add(new FieldViewModel("Extension", extension.Extension is { } written ? Reveal(written) : "None")
        {
            Kind = extension.Extension is null ? FieldKind.Text : FieldKind.Mono,
            Note = ExtensionVerdict(extension),
        });

        // Lists the extensions the engine expects for the matched type, joined with commas; an
        // empty list adds no row.
        if (extension.ExpectedExtensions.Count > 0)
        {
            fields.Add(new FieldViewModel("Usual names", string.Join(", ", extension.ExpectedExtensions.Select(Reveal))) { Kind = FieldKind.Mono });
        }

        (StepState state, string status, Tone tone) = type.Status switch
        {
            FileTypeStatus.Identified => (StepState.Done, "Identified", Tone.Neutral),
            FileTypeStatus.Ambiguous => (StepState.Limited, "Ambiguous", Tone.Info),
            FileTypeStatus.Unrecognized => (StepState.Limited, "Not recognised", Tone.Neutral),
            FileTypeStatus.Empty => (StepState.Done, "Empty", Tone.Neutral),
            FileTypeStatus.Unavailable => (StepState.Unavailable, "Not read", Tone.Neutral),
            _ => (StepState.Limited, "Unknown result", Tone.Neutral),
        };

        // A mismatch overrides the tone chosen from the type status and adds to its text, e.g.
        // "Identified" becomes "Identified · name differs" with a warning tone, whatever the type
        // status was.
        if (extension.Status == ExtensionCheckStatus.Mismatch)
        {
            status += " · name differs";
            tone = Tone.Warning;
        }

        // Like HeadlineOf, an Identified status without a match falls to the last arm, so no type
        // is named without a match.
        var verdict = type.Status switch
        {
            FileTypeStatus.Identified when type.Match is { } found => "The bytes say: " + Reveal(found.Type.Name) + ".",
            FileTypeStatus.Ambiguous => "The content fits more than one format.",
            FileTypeStatus.Unrecognized => "No signature FileScope knows matched the content.",
            FileTypeStatus.Empty => "The file has no content.",
            FileTypeStatus.Unavailable => "The content could not be examined.",
            _ => "This version of FileScope does not recognise the engine's answer about the content.",
        };

        // Up to three sentences: the engine's type detail, the extension explanation, and a
        // caution that appears only on a mismatch.
        List<string?> sentences =
        [
            type.Detail is { } detail ? Reveal(detail) : null,
            Reveal(extension.Explanation),
            extension.Status == ExtensionCheckStatus.Mismatch
                ? "A mismatch is a reason to look closer, not proof of harm: files are often renamed or saved with the wrong extension."
                : null,
        ];

        // The filter drops both null and empty sentences, so Reveal returning an empty string for
        // a missing explanation leaves no double space.
        return new StepViewModel(StepKey.Content, state, status, tone)
        {
            Headline = verdict,
            Fields = fields,
            Explanation = string.Join(" ", sentences.Where(static text => text?.Length > 0)),
        };
    }

    /// <summary>
    /// Shows the whole-file hash only when it was calculated; the status, headline and explanation
    /// come from one switch on the hash status.
    /// </summary>
    private static StepViewModel FingerprintStep(FileInspectionResult result, ValueFormat format)
    {
        HashResult hash = result.Hash;
        List<FieldViewModel> fields = [];

        // Requires both the Computed status and a hash value; the copy action gives the hash
        // unchanged.
        if (hash.Status == HashStatus.Computed && hash.Sha256 is { } sha256)
        {
            fields.Add(new FieldViewModel("SHA-256", sha256)
            {
                Kind = FieldKind.Hash,
                CopyText = sha256,
                CopyLabel = "Copy SHA-256",
                CopiedMessage = "Copied the SHA-256.",
            });
        }

        // The byte count is shown whenever the engine reports one, including when the hash was
        // withheld or failed.
        if (hash.BytesHashed is long bytesHashed)
        {
            fields.Add(new FieldViewModel("Bytes read", format.Size(bytesHashed)) { Kind = FieldKind.Mono });
        }

        (StepState state, string status, Tone tone, string headline, string? explanation) = hash.Status switch
        {
            HashStatus.Computed => (StepState.Done, "Calculated", Tone.Neutral,
                "The SHA-256 of the whole file.",
                "Compare it with the hash a publisher lists for its download: if the two are equal, this is the same file, byte for byte. A hash alone does not say whether a file is safe."),
            HashStatus.FileChanged => (StepState.Limited, "Withheld", Tone.Warning,
                "Withheld because the file changed while it was read.",
                Reveal(hash.Detail ?? "A hash of a file that changed while being read would describe neither version reliably.")),
            HashStatus.NotRequested => (StepState.Unavailable, "Not calculated", Tone.Neutral,
                "Not calculated in this inspection.", null),
            HashStatus.Unavailable => (StepState.Unavailable, "Not available", Tone.Neutral,
                "The SHA-256 could not be calculated.", hash.Detail is { } failure ? Reveal(failure) : null),
            _ => (StepState.Limited, "Unknown result", Tone.Neutral,
                "This version of FileScope does not recognise the engine's answer about the SHA-256.",
                hash.Detail is { } other ? Reveal(other) : null),
        };

        // A FileChanged result uses the engine's detail when there is one, else a fixed sentence;
        // NotRequested has no explanation.
        return new StepViewModel(StepKey.Fingerprint, state, status, tone)
        {
            Headline = headline,
            Fields = fields,
            Explanation = explanation,
        };
    }

    /// <summary>
    /// Separates what Windows confirmed from what the certificate only states: the same data gets
    /// confirmed labels only for a Valid signature.
    /// </summary>
    private static StepViewModel SignatureStep(FileInspectionResult result, ValueFormat format)
    {
        SignatureResult signature = result.Signature;
        SignerInfo? signer = signature.Signer;
        // Only Valid counts as trusted. Untrusted also matches the file but is still shown
        // with "claimed" labels, because the certificate is not trusted on this computer.
        bool trusted = signature.Status == SignatureStatus.Valid;
        List<FieldViewModel> fields = [];

        // Without signer information only the timestamp, source, catalog, problem and code rows
        // can appear.
        if (signer is not null)
        {
            if (signer.Publisher is { } publisher)
            {
                fields.Add(trusted
                    ? new FieldViewModel("Publisher", Reveal(publisher))
                    {
                        Note = "Verified by Windows, offline, against the certificates this computer trusts.",
                        CopyText = publisher,
                        CopyLabel = "Copy publisher",
                        CopiedMessage = "Copied the publisher.",
                    }
                    : new FieldViewModel("Claims to be", Reveal(publisher))
                    {
                        Note = "Not verified: Windows did not confirm this signature, so this is only what the certificate says.",
                    });
            }

            // The common name is shown only when it differs from the publisher, so the same name
            // is not listed twice.
            if (signer.CommonName is { } commonName && commonName != signer.Publisher)
            {
                fields.Add(new FieldViewModel(trusted ? "Signer" : "Signer (claimed)", Reveal(commonName)));
            }

            if (signer.Issuer is { } issuer)
            {
                fields.Add(new FieldViewModel(trusted ? "Issued by" : "Issued by (claimed)", Reveal(issuer)));
            }

            // The validity period is shown only when both ends are known; one end alone adds no
            // row.
            if (signer.NotBeforeUtc is { } notBefore && signer.NotAfterUtc is { } notAfter)
            {
                fields.Add(new FieldViewModel(trusted ? "Certificate valid" : "Certificate valid (claimed)", format.Timestamp(notBefore) + " to " + format.Timestamp(notAfter)));
            }

            if (signer.Thumbprint is { } thumbprint)
            {
                fields.Add(new FieldViewModel("Thumbprint", Reveal(thumbprint))
                {
                    Kind = FieldKind.Mono,
                    CopyText = thumbprint,
                    CopyLabel = "Copy certificate thumbprint",
                    CopiedMessage = "Copied the certificate thumbprint.",
                });
            }

            if (signer.SerialNumber is { } serial)
            {
                fields.Add(new FieldViewModel("Serial number", Reveal(serial)) { Kind = FieldKind.Mono });
            }
        }

        // The signing time is labelled as claimed unless the signature is Valid, like the signer
        // rows above.
        if (signature.TimestampUtc is { } signed)
        {
            fields.Add(new FieldViewModel(trusted ? "Signed" : "Signed (claimed)", format.Timestamp(signed))
            {
                Note = trusted
                    ? "From a timestamp in the signature."
                    : "From a timestamp in a signature Windows did not confirm.",
            });
        }

        // Any source other than Embedded or Catalog is shown as "Unknown" rather than left out.
        if (signature.Source is { } source)
        {
            fields.Add(new FieldViewModel("Found", source switch
            {
                SignatureSource.Embedded => "Embedded in the file",
                SignatureSource.Catalog => "Listed in a Windows security catalog",
                _ => "Unknown",
            }));
        }

        // The catalog path is shown only when the engine found one; the path is revealed before
        // display.
        if (signature.CatalogPath is { } catalogPath)
        {
            fields.Add(new FieldViewModel("Catalog", Reveal(catalogPath)) { Kind = FieldKind.Path });
        }

        if (signature.Problem is { } problem)
        {
            fields.Add(new FieldViewModel("Problem", ProblemText(problem, signature.Detail)));
        }

        // Formatted as eight hex digits with the invariant culture; a negative code prints in
        // two's complement, for example -1 becomes 0xFFFFFFFF.
        if (signature.ErrorCode is int code)
        {
            fields.Add(new FieldViewModel(
                "Windows code",
                string.Create(CultureInfo.InvariantCulture, $"0x{code:X8}"))
            { Kind = FieldKind.Mono });
        }

        (string status, Tone tone) = SignatureStamp(signature);

        // The status line is conclusion; this page's own rows are evidence.
        var (state, headline, explanation) = signature.Status switch
        {
            SignatureStatus.Valid => (StepState.Done,
                signer?.Publisher is { } publisher
                    ? "Signed by " + Reveal(publisher) + "."
                    : "Signed; the certificate names no publisher.",
                "A valid signature tells you who signed the file and that it has not changed since. It does not tell you the file is safe. Checked offline: a certificate revoked after this computer last updated its revocation data cannot be detected."),
            SignatureStatus.NotSigned => (StepState.Done,
                "Not signed.",
                "This kind of file can carry a signature, but this one has none, and no security catalog on this computer lists it. Many legitimate files are unsigned; without a signature, FileScope cannot tell who made it."),
            SignatureStatus.Invalid => (StepState.Done,
                "A signature is present, but it does not verify.",
                "The file may have been changed after it was signed, or the signature is damaged. Any name in it is unconfirmed. " + DetailSentence(signature.Detail)),
            SignatureStatus.Untrusted => (StepState.Done,
                "The signature matches the file, but its certificate is not trusted here.",
                "The file has not changed since it was signed, but this computer does not trust the certificate that signed it, so the name in it is unconfirmed. " + DetailSentence(signature.Detail)),
            SignatureStatus.Unverifiable => (StepState.Unavailable,
                "Windows could not reach a verdict.",
                "Neither signed nor unsigned can be concluded. " + DetailSentence(signature.Detail)),
            SignatureStatus.Inaccessible => (StepState.Unavailable,
                "The file could not be read for verification.", DetailSentence(signature.Detail)),
            SignatureStatus.Unsupported => (StepState.Done,
                "This kind of file does not carry a Windows signature.",
                "Windows can only verify signatures in program files, installers, scripts and a few other formats, and no security catalog lists this file. That is normal for documents, images, archives and text."),
            SignatureStatus.NotChecked => (StepState.Unavailable, "Not checked.",
                result.Status == InspectionStatus.OnlineOnly
                    ? "The content was not downloaded, so the signature was not checked."
                    : DetailSentence(signature.Detail)),
            _ => (StepState.Limited, "The engine reported a result this version of FileScope does not know.",
                DetailSentence(signature.Detail)),
        };

        // The status line and its tone come from SignatureStamp. Trim is needed because
        // DetailSentence returns an empty string for a missing detail, which would leave a
        // trailing space after the fixed text.
        return new StepViewModel(StepKey.Signature, state, status, tone)
        {
            Headline = headline,
            Fields = fields,
            Explanation = explanation.Trim(),
        };
    }

    /// <summary>
    /// Shows what the file's Mark-of-the-Web recorded, and explains what its presence or absence
    /// can and cannot mean.
    /// </summary>
    private static StepViewModel OriginStep(FileInspectionResult result)
    {
        MarkOfTheWebResult mark = result.MarkOfTheWeb;
        List<FieldViewModel> fields = [];

        // The Zone row appears only for a present mark, and describes whichever of Zone and ZoneId
        // the engine could read.
        if (mark.Status == MarkOfTheWebStatus.Present)
        {
            // With both a zone and its id, both are shown, e.g. "Trusted sites (ZoneId n)"; with
            // only an id, the id is quoted as not standard; with neither, a fixed phrase.
            fields.Add(new FieldViewModel("Zone", mark is { Zone: SecurityZone zone, ZoneId: int id }
                ? string.Create(CultureInfo.InvariantCulture, $"{ZoneName(zone)} (ZoneId {id})")
                : mark.ZoneId is int code
                    ? string.Create(CultureInfo.InvariantCulture, $"ZoneId {code}, which is not a standard zone")
                    : "Not recorded, or not a number"));
        }

        // The recorded address is shown revealed, while the copy action gives the raw text.
        if (mark.HostUrl is { } hostUrl)
        {
            fields.Add(new FieldViewModel("Downloaded from", Reveal(hostUrl))
            {
                Kind = FieldKind.Url,
                Note = "As recorded by the program that saved the file. FileScope never opens it.",
                CopyText = hostUrl,
                CopyLabel = "Copy download address",
                CopiedMessage = "Copied the download address.",
            });
        }

        if (mark.ReferrerUrl is { } referrerUrl)
        {
            fields.Add(new FieldViewModel("Linked from", Reveal(referrerUrl))
            {
                Kind = FieldKind.Url,
                CopyText = referrerUrl,
                CopyLabel = "Copy referring page address",
                CopiedMessage = "Copied the referring page address.",
            });
        }

        if (mark.LastWriterPackageFamilyName is { } app)
        {
            fields.Add(new FieldViewModel("Saved by app", Reveal(app)) { Kind = FieldKind.Mono });
        }

        if (mark.AppZoneId is int zoneId)
        {
            fields.Add(new FieldViewModel("AppZoneId", zoneId.ToString(CultureInfo.InvariantCulture)) { Kind = FieldKind.Mono });
        }

        // The stream's text is shown last, with trailing whitespace removed and line breaks kept,
        // so its layout stays visible.
        if (mark.RawContent is { } raw)
        {
            // A null from Reveal becomes an empty block rather than a missing row.
            fields.Add(new FieldViewModel("Zone.Identifier", DisplayText.Reveal(raw.TrimEnd(), 4096, keepLineBreaks: true) ?? string.Empty)
            {
                Kind = FieldKind.Block,
                Note = "The stream as written by another program.",
            });
        }

        (string status, Tone tone) = OriginStamp(mark);

        (StepState state, string headline, string explanation) = mark.Status switch
        {
            MarkOfTheWebStatus.Present => (StepState.Done,
                mark.Zone == SecurityZone.Internet ? "Windows recorded that it came from the internet." : "Windows recorded where it came from.",
                "Browsers, mail programs and archive tools add this Mark-of-the-Web to files from untrusted places. Windows then shows extra warnings (SmartScreen, Office Protected View) before running or editing them. FileScope only reads the mark; it never changes or removes it."),
            MarkOfTheWebStatus.Absent => (StepState.Done, "No Mark-of-the-Web.",
                "This does not mean the file is trustworthy. Many programs never add the mark, it is lost when a file is copied through a drive or share that cannot store it, and anyone can remove it."),
            MarkOfTheWebStatus.Unsupported => (StepState.Done, "This drive cannot store a Mark-of-the-Web.",
                "Its file system has no alternate data streams (FAT32, exFAT and many network or cloud folders), so no mark can exist here and its absence says nothing about where the file came from."),
            MarkOfTheWebStatus.Unavailable => (StepState.Unavailable, "The Mark-of-the-Web could not be read.", DetailSentence(mark.Detail)),
            MarkOfTheWebStatus.NotChecked => (StepState.Unavailable, "Not checked.",
                result.Status == InspectionStatus.OnlineOnly ? "The content was not downloaded, so the mark was not read." : DetailSentence(mark.Detail)),
            _ => (StepState.Limited, "The engine reported a result this version of FileScope does not know.", DetailSentence(mark.Detail)),
        };

        // For a present mark, the engine's detail is placed before the fixed explanation; for
        // other statuses the detail is already part of the explanation through DetailSentence.
        if (mark.Status == MarkOfTheWebStatus.Present && mark.Detail is { } detail)
        {
            explanation = Reveal(detail) + " " + explanation;
        }

        // The status line and tone come from OriginStamp, as the Origin stamp does. Trim removes
        // the space left when DetailSentence returns empty.
        return new StepViewModel(StepKey.Origin, state, status, tone)
        {
            Headline = headline,
            Fields = fields,
            Explanation = explanation.Trim(),
        };
    }

    /// <summary>
    /// Adds a row only for a known time, so callers can pass every timestamp without checking it
    /// first.
    /// </summary>
    private static void AddTimestamp(List<FieldViewModel> fields, string label, DateTimeOffset? value, ValueFormat format, string? note)
    {
        if (value is DateTimeOffset time)
        {
            fields.Add(new FieldViewModel(label, format.Timestamp(time)) { Note = note });
        }
    }

    /// <summary>
    /// The note under the Extension row; NotAssessed explains that the type was not identified
    /// firmly enough to compare.
    /// </summary>
    private static string ExtensionVerdict(ExtensionCheck extension)
        => extension.Status switch
        {
            ExtensionCheckStatus.Consistent => "Matches the content.",
            ExtensionCheckStatus.Mismatch => "Does not match the content.",
            ExtensionCheckStatus.NoExtension => "The name has no extension, so Windows will ask which program to use.",
            ExtensionCheckStatus.NotAssessed => "Not compared: the content was not identified with enough confidence.",
            _ => "This version of FileScope does not recognise the engine's answer about the name.",
        };

    /// <summary>
    /// Known problems get fixed explanations; only for an unknown problem is the engine's detail
    /// shown, or a generic sentence when there is none.
    /// </summary>
    private static string ProblemText(SignatureProblem problem, string? detail)
        => problem switch
        {
            SignatureProblem.ContentModified => "The content no longer matches what was signed: the file was changed after signing.",
            SignatureProblem.MalformedSignature => "The signature data is damaged or is not a valid signature.",
            SignatureProblem.UntrustedRoot => "The certificate chain ends at a root certificate this computer does not trust, often a self-signed one.",
            SignatureProblem.IncompleteChain => "The certificate chain could not be completed from what this computer has offline.",
            SignatureProblem.ExplicitlyDistrusted => "A certificate in the chain is marked as untrusted on this computer.",
            SignatureProblem.Expired => "A certificate had expired, or was not yet valid, and no trusted timestamp covers the signing time.",
            SignatureProblem.Revoked => "A certificate in the chain is revoked, according to revocation data already on this computer.",
            SignatureProblem.NotValidForCodeSigning => "The certificate is not meant for signing code.",
            SignatureProblem.DisallowedByPolicy => "Local policy does not allow trusting this signature, for example because of a weak hash algorithm.",
            _ => detail is null ? "Windows reported a problem without further detail." : Reveal(detail),
        };

    /// <summary>
    /// Returns an empty string rather than null, so callers can join it into a sentence; that is
    /// why they trim the result.
    /// </summary>
    private static string DetailSentence(string? detail)
        => detail is null ? string.Empty : Reveal(detail);

    /// <summary>
    /// The short form used inside sentences, in the summary and in "Also fits" rows; unknown values
    /// read "unknown".
    /// </summary>
    internal static string ConfidenceWord(IdentificationConfidence confidence)
        => confidence switch
        {
            IdentificationConfidence.High => "high",
            IdentificationConfidence.Medium => "medium",
            IdentificationConfidence.Low => "low",
            _ => "unknown",
        };

    /// <summary>
    /// The long form for the Confidence row, saying what kind of evidence each level stands for.
    /// </summary>
    private static string ConfidenceText(IdentificationConfidence confidence)
        => confidence switch
        {
            IdentificationConfidence.High => "High: a distinctive signature at a fixed place in the file",
            IdentificationConfidence.Medium => "Medium: a short or widely shared signature",
            IdentificationConfidence.Low => "Low: only a weak hint, such as content that reads as text",
            _ => "Unknown",
        };

    /// <summary>
    /// Used as the note under the Type row; a category this code does not know gets its own phrase
    /// instead of a blank.
    /// </summary>
    private static string CategoryText(FileTypeCategory category)
        => category switch
        {
            FileTypeCategory.Executable => "Program code that Windows or another system can run",
            FileTypeCategory.Script => "Code for an interpreter or virtual machine",
            FileTypeCategory.Shortcut => "A shortcut that can open or run another file",
            FileTypeCategory.Document => "Document",
            FileTypeCategory.Archive => "Archive (holds other files)",
            FileTypeCategory.DiskImage => "Disk image",
            FileTypeCategory.Image => "Image",
            FileTypeCategory.Audio => "Audio",
            FileTypeCategory.Video => "Video",
            FileTypeCategory.Font => "Font",
            FileTypeCategory.Database => "Database",
            FileTypeCategory.Text => "Text",
            FileTypeCategory.SystemData => "Windows system data",
            FileTypeCategory.Other => "Other",
            _ => "Category unknown to this version of FileScope",
        };

    /// <summary>
    /// Zones this code does not name are shown by their number with the invariant culture, e.g. a
    /// cast value of 7 reads "Zone 7".
    /// </summary>
    internal static string ZoneName(SecurityZone zone)
        => zone switch
        {
            SecurityZone.LocalMachine => "This computer",
            SecurityZone.LocalIntranet => "Local intranet",
            SecurityZone.TrustedSites => "Trusted sites",
            SecurityZone.Internet => "Internet",
            SecurityZone.RestrictedSites => "Restricted sites",
            _ => string.Create(CultureInfo.InvariantCulture, $"Zone {(int)zone}"),
        };

    /// <summary>
    /// Read in order by AttributeText, so this order is the order the names appear. The last four
    /// entries are flags with no FileAttributes member here and are written as raw values.
    /// </summary>
    private static readonly (int Flag, string Name)[] AttributeNames =
    [
        ((int)FileAttributes.ReadOnly, "Read-only"),
        ((int)FileAttributes.Hidden, "Hidden"),
        ((int)FileAttributes.System, "System"),
        ((int)FileAttributes.Directory, "Folder"),
        ((int)FileAttributes.Archive, "Archive"),
        ((int)FileAttributes.Device, "Device"),
        ((int)FileAttributes.Temporary, "Temporary"),
        ((int)FileAttributes.SparseFile, "Sparse"),
        ((int)FileAttributes.ReparsePoint, "Reparse point"),
        ((int)FileAttributes.Compressed, "Compressed"),
        ((int)FileAttributes.Offline, "Offline"),
        ((int)FileAttributes.NotContentIndexed, "Not content-indexed"),
        ((int)FileAttributes.Encrypted, "Encrypted"),
        ((int)FileAttributes.IntegrityStream, "Integrity stream"),
        ((int)FileAttributes.NoScrubData, "No scrub data"),
        (0x40000, "Recall on open"),
        (0x80000, "Pinned (always keep on this device)"),
        (0x100000, "Unpinned (online-only when possible)"),
        (0x400000, "Recall on data access (cloud file)"),
    ];

    /// <summary>
    /// Lists the names of the attribute flags that are set and reports any bits the table does not
    /// cover, so no set bit goes unmentioned.
    /// </summary>
    internal static string AttributeText(FileAttributes attributes)
    {
        // The Normal flag is removed first, so a file with only Normal set reads "None" rather
        // than "Normal" or "Other".
        int value = (int)attributes & ~(int)FileAttributes.Normal;
        List<string> names = [];

        // Each table flag that is set adds its name in table order.
        foreach ((int flag, string name) in AttributeNames)
        {
            if ((value & flag) != 0)
            {
                names.Add(name);
                // The matched bit is cleared so that only unmatched bits remain for the "Other"
                // check below.
                value &= ~flag;
            }
        }

        // Any leftover bits are shown together as one hex value, not dropped.
        if (value != 0)
        {
            names.Add(string.Create(CultureInfo.InvariantCulture, $"Other (0x{value:X})"));
        }

        // For example, ReadOnly plus Archive gives "Read-only, Archive"; nothing set gives "None".
        return names.Count == 0 ? "None" : string.Join(", ", names);
    }

    /// <summary>
    /// Puts "a" or "an" before a type name, judged by how its first word sounds, not just by its
    /// first letter.
    /// </summary>
    internal static string Article(string name)
    {
        // An empty name is returned as it is, with no article, since there is no letter to judge.
        if (name.Length == 0)
        {
            return name;
        }

        // The first word ends at a space or hyphen, so "PDF document" gives "PDF".
        string firstWord = name.Split(' ', '-')[0];
        // Only the first letter is compared, in upper case, so lower-case names are judged the
        // same way.
        char firstLetter = char.ToUpperInvariant(name[0]);

        // An all-caps acronym goes by how it is read, not by how it is written.
        bool vowelSound;
        // A first word of two or more characters, all capitals or digits, counts as an acronym:
        // "PDF document" gets "a" because P is not in the list, and "MP3 audio" gets "an" because
        // M is.
        if (firstWord.Length > 1 && firstWord.All(static character => char.IsUpper(character) || char.IsDigit(character)))
        {
            // Letters whose spoken names begin with a vowel sound, except acronyms read as words: RAR, MOV.
            vowelSound = "AEFHILMNORSX".Contains(firstLetter) && firstWord is not ("RAR" or "MOV" or "MID" or "OGG" or "ELF" or "MIDI" or "AVIF" or "HEIC" or "HEIF");

            // These three are first excluded and then set back to true, so "ELF executable" ends
            // up as "an ELF executable".
            if (firstWord is "ELF" or "AVIF" or "OGG") // read as words that begin with a vowel sound
            {
                vowelSound = true;
            }
        }
        else
        {
            // A vowel letter gets "an", unless the word begins with a consonant sound, as in "Unicode" or "One".
            vowelSound = "AEIOU".Contains(firstLetter) && !name.StartsWith("Uni", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("Us", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("Uti", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("Eu", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("One", StringComparison.OrdinalIgnoreCase)
                ;
        }

        // Only the article is added; the name itself is not changed.
        return (vowelSound ? "an " : "a ") + name;
    }

    /// <summary>A value made printable; never null.</summary>
    private static string Reveal(string? value)
        => DisplayText.Reveal(value, 4096) ?? string.Empty;
}
