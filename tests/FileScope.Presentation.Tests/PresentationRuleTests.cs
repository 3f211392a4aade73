/*
 * The rules the window's words rest on: what PathInput refuses, how ValueFormat writes sizes and
 * durations, what a report's headline and stamps say for a mismatch, an unsigned executable and
 * an Internet origin, what the failure panel says for each status, and how DisplayText reveals.
 */
using System.Globalization;
using FileScope.Core;
using FileScope.Presentation.Formatting;
using FileScope.Presentation.Input;
using FileScope.Presentation.ViewModels;

namespace FileScope.Presentation.Tests;

/// <summary>
/// Each test checks one rule through the public surface: an input goes in, and the words the window
/// would show are compared with the exact text expected.
/// </summary>
public sealed class PresentationRuleTests
{
    /// <summary>
    /// The identified type that every report case starts from; the unsigned-executable case keeps
    /// its confidence and evidence and swaps only the type.
    /// </summary>
    private static readonly FileTypeMatch s_pdf = new()
    {
        Type = new FileTypeInfo { Id = "pdf", Name = "PDF document", Category = FileTypeCategory.Document },
        Confidence = IdentificationConfidence.High,
        Evidence = "%PDF- at offset 0",
    };

    /// <summary>
    /// A completed inspection that every report and failure case changes with a `with` expression,
    /// so each case differs from it in one part only.
    /// </summary>
    private static readonly FileInspectionResult s_plain = new()
    {
        RequestedPath = "a.pdf",
        Status = InspectionStatus.Completed,
        StartedAtUtc = DateTimeOffset.UnixEpoch,
        Duration = TimeSpan.Zero,
        Stability = ContentStability.Stable,
        Metadata = new FileMetadata { Name = "a.pdf" },
        Type = new FileTypeResult { Status = FileTypeStatus.Identified, Match = s_pdf },
        Extension = new ExtensionCheck { Status = ExtensionCheckStatus.Consistent, Extension = ".pdf", Explanation = "-" },
        Hash = new HashResult { Status = HashStatus.Computed, Sha256 = "00" },
        Signature = new SignatureResult { Status = SignatureStatus.Unsupported },
        MarkOfTheWeb = new MarkOfTheWebResult { Status = MarkOfTheWebStatus.Absent },
    };

    /// <summary>
    /// Without exact, the surrounding spaces, quotes and line break are stripped; with exact, "
    /// a.pdf " keeps its spaces; exact still refuses a control character, named as ⟨U+0007⟩.
    /// </summary>
    [Theory]
    [InlineData("  \"C:\\a b.pdf\"\r\n", false, "C:\\a b.pdf", null)]
    [InlineData(" a.pdf ", true, " a.pdf ", null)]
    [InlineData(" \t", false, null, "Enter the path of a file to inspect.")]
    [InlineData("a.pdf\r\nb.pdf", false, null, "The text has more than one line. Enter the path of one file.")]
    [InlineData("a|b.pdf", false, null, "The character | cannot be part of a Windows path.")]
    [InlineData("a\u0007.pdf", true, null, "The character ⟨U+0007⟩ cannot be part of a Windows path.")]
    public void PathInput_trims_and_unquotes_typed_text_and_refuses_what_no_path_holds(
        string text, bool exact, string? path, string? error)
    {
        var parsed = PathInput.Parse(text, exact);

        // Comparing the three parts as one tuple shows all of them when the check fails; a parse
        // counts as valid exactly when a path is expected.
        Assert.Equal((path is not null, path, error), (parsed.IsValid, parsed.Path, parsed.Error));
    }

    /// <summary>
    /// 1536 bytes is 1536 / 1024 = 1.5 KiB; below 1024 only bytes are written, and a single byte
    /// takes the singular.
    /// </summary>
    [Theory]
    [InlineData(1, "1 byte", "1 byte")]
    [InlineData(1023, "1,023 bytes", "1,023 bytes")]
    [InlineData(1536, "1.5 KiB", "1,536 bytes (1.5 KiB)")]
    public void ValueFormat_writes_sizes_exactly_and_in_binary_units(long bytes, string shortSize, string size)
    {
        var format = InvariantFormat();

        // The long form keeps the exact byte count and adds the binary unit in brackets once there
        // is one.
        Assert.Equal((shortSize, size), (format.ShortSize(bytes), format.Size(bytes)));
    }

    /// <summary>
    /// Values are cut, not rounded: 999.9 ms gives 999 ms, 59,990 ms gives 59.9 s rather than 60.0
    /// s, and 3,903,000 ms is 3,903 s, or 65 min 3 s.
    /// </summary>
    [Theory]
    [InlineData(0.4, "less than 1 ms")]
    [InlineData(999.9, "999 ms")]
    [InlineData(59_990, "59.9 s")]
    [InlineData(3_903_000, "65 min 3 s")]
    public void ValueFormat_cuts_durations_to_their_unit(double milliseconds, string expected)
        => Assert.Equal(expected, InvariantFormat().Duration(TimeSpan.FromMilliseconds(milliseconds)));

    /// <summary>
    /// The plain result's Unsupported signature shows as "Not applicable to this format" and its
    /// computed hash as "Calculated", so each case's change stands out against those fixed stamps.
    /// </summary>
    public static TheoryData<string, FileInspectionResult, string, string> Reports => new()
    {
        {
            "mismatch",
            s_plain with { Extension = new ExtensionCheck { Status = ExtensionCheckStatus.Mismatch, Extension = ".txt", Explanation = "-" } },
            "PDF document",
            "Does not match the content (Warning); Not applicable to this format (Neutral); No Mark-of-the-Web (Neutral); Calculated (Neutral)"
        },
        {
            "unsigned executable",
            s_plain with
            {
                Type = new FileTypeResult
                {
                    Status = FileTypeStatus.Identified,
                    Match = s_pdf with { Type = new FileTypeInfo { Id = "pe", Name = "Windows executable (PE)", Category = FileTypeCategory.Executable } },
                },
                Signature = new SignatureResult { Status = SignatureStatus.NotSigned },
            },
            "Windows executable (PE)",
            "Matches the content (Success); Not signed (Neutral); No Mark-of-the-Web (Neutral); Calculated (Neutral)"
        },
        {
            "Internet origin",
            s_plain with { MarkOfTheWeb = new MarkOfTheWebResult { Status = MarkOfTheWebStatus.Present, ZoneId = 3, Zone = SecurityZone.Internet } },
            "PDF document",
            "Matches the content (Success); Not applicable to this format (Neutral); From the internet (Info); Calculated (Neutral)"
        },
    };

    [Theory]
    [MemberData(nameof(Reports))]
    public void Report_headline_and_stamps_follow_the_result(string because, FileInspectionResult result, string headline, string stamps)
    {
        var report = ReportViewModel.Create(result, InvariantFormat());

        // Assert.Equal takes no message, so Assert.True carries the case's name into a failure.
        Assert.True(headline == report.Headline, because);
        // The stamps are joined in order as "value (tone)", so one string checks their order,
        // words and tones together.
        Assert.Equal(stamps, string.Join("; ", report.Stamps.Select(stamp => $"{stamp.Value} ({stamp.Tone})")));
    }

    /// <summary>
    /// A given detail is shown as the message, and a missing one falls back to the status's own
    /// sentence; the Failed case shows the detail with its hidden character revealed.
    /// </summary>
    [Theory]
    [InlineData(InspectionStatus.NotFound, "No file exists at this path.", "File not found", "No file exists at this path.")]
    [InlineData(InspectionStatus.AccessDenied, null, "Access denied", "Windows did not let FileScope read this file.")]
    [InlineData(InspectionStatus.InUse, null, "File in use", "Another program has the file open and does not let others read it. Close that program and try again.")]
    [InlineData(InspectionStatus.NotAFile, null, "Not a file", "The path names a folder, a drive or a device. FileScope inspects one file at a time.")]
    [InlineData(InspectionStatus.InvalidPath, null, "Path cannot be used", "Windows cannot open a file by this path.")]
    [InlineData(InspectionStatus.Failed, "Disk \u202Eerror", "Could not inspect the file", "Disk ⟨U+202E⟩error")]
    public void Failure_panel_names_the_status_and_shows_the_detail_or_a_fallback(
        InspectionStatus status, string? detail, string title, string message)
    {
        var failure = FailureViewModel.FromResult(s_plain with { Status = status, StatusDetail = detail }, InvariantFormat());

        // The announcement reads "a.pdf", the name that the plain result carries both as its
        // requested path and in its metadata, followed by the title.
        Assert.Equal((title, message, $"Inspection failed. a.pdf: {title}."), (failure.Title, failure.Message, failure.Announcement));
    }

    [Fact]
    public void DisplayText_reveals_hidden_characters_as_the_window_shows_them()
    {
        // Line breaks are revealed like any other hidden character unless keepLineBreaks is set,
        // and a null text stays null.
        Assert.Equal("a⟨U+202E⟩b⟨U+000A⟩c", DisplayText.Reveal("a\u202Eb\nc", 100));
        Assert.Equal("a\r\nb⟨U+200B⟩", DisplayText.Reveal("a\r\nb\u200B", 100, keepLineBreaks: true));
        Assert.Null(DisplayText.Reveal(null, 100));
        // A lone surrogate with no partner counts as hidden.
        Assert.True(DisplayText.ContainsHidden("report\uD800.pdf"));
        Assert.False(DisplayText.ContainsHidden("report.pdf"));
    }

    /// <summary>This computer's format, with the invariant culture, so the expected texts hold anywhere.</summary>
    private static ValueFormat InvariantFormat()
    {
        var culture = CultureInfo.CurrentCulture;
        // The format is created while the invariant culture is current, so "1,023" and "1.5" do
        // not depend on this computer's settings.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            return ValueFormat.Current(TimeProvider.System);
        }
        finally
        {
            // Restoring the culture in finally keeps a failure here from changing the culture that
            // later tests on this thread see.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
