/*
 * Decides whether a file name's extension agrees with the identified content, and returns an
 * ExtensionCheck whose status is NoExtension, NotAssessed, Consistent or Mismatch together with a
 * ready-to-show explanation. Assess runs a fixed chain of early returns: a missing extension, no
 * usable reading, a generic extension, an accepted extension, too little confidence, then an
 * accepting alternative, and only after all of them a mismatch. Accepts is the single test of
 * whether a reading allows an extension. It consults the KnownFileTypes table first and falls back
 * to the match's own extension list. NotAssessed and Lower only build results and wording for that
 * chain.
 */
using FileScope.Core.Identification;
using FileScope.Contracts;

namespace FileScope.Core.Assessment;

/// <summary>
/// Compares the extension in a file's name with what the content shows,
/// and explains the result in plain language.
/// </summary>
/// <remarks>
/// <para>
/// The table here says which content goes with which extension. <b>A file's
/// name is mutable and trivially forged</b>, and that is exactly what makes it
/// worth comparing: the claim the name makes, next to what the bytes say.
/// </para>
/// <para>
/// Two things restrain the comparison. Only a positively shown identification is
/// compared with, so a file of unknown content is never reported as a mismatch. And
/// an identification with less than high confidence cannot contradict an extension,
/// so it is not compared either. Even a genuine and unmistakable mismatch is explained
/// as something to consider rather than as a reason to act: a renamed or re-saved file
/// is usually harmless, and this text must not alarm an ordinary user about one.
/// </para>
/// </remarks>
public static class ExtensionAssessor
{
    /// <summary>
    /// Extensions with no meaning of their own: browsers, downloaders and file
    /// formats all use them for many different content, so they can never
    /// contradict a name. Comparing them would only produce noise.
    /// </summary>
    private static readonly HashSet<string> s_genericExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bin", ".dat", ".data", ".tmp", ".temp", ".bak", ".old", ".orig",
        ".backup", ".part", ".partial", ".crdownload", ".download", ".opdownload",
        ".!ut", ".cache", ".blob", ".raw", ".out", ".copy", ".sav",
    };

    public static ExtensionCheck Assess(string extension, FileTypeResult type)
    {
        // A null result throws, while a null or empty extension is a normal case handled below.
        ArgumentNullException.ThrowIfNull(type);

        // Every explanation below quotes this form rather than the raw extension.
        string shown = DisplayText.Escape(extension, 64);
        // Only an identified or ambiguous result is compared with anything.
        var reading = type.Status is FileTypeStatus.Identified or FileTypeStatus.Ambiguous ? type.Match : null;
        // Expected extensions come only from the main reading, even when an alternative later
        // accepts the extension; with no usable reading the list is empty rather than null.
        IReadOnlyList<string> expectedExtensions = reading?.Type.Extensions ?? [];

        // No extension says nothing. Many legitimate files have none.
        if (string.IsNullOrEmpty(extension))
        {
            // This check runs before the reading test, so a name without an extension is always
            // NoExtension and never NotAssessed, whatever the content status; Extension is left unset
            // in this result.
            return new ExtensionCheck
            {
                Status = ExtensionCheckStatus.NoExtension,
                ExpectedExtensions = expectedExtensions,
                Explanation = reading is null
                    ? "The name has no extension."
                    : "The name has no extension. Content like this (" + reading.Type.Name + ") usually has one, but files without an extension are common on other systems.",
            };
        }

        if (reading is null)
        {
            // Any status other than the two named falls to the unrecognised wording, including an
            // Identified or Ambiguous result whose Match is null.
            return NotAssessed(extension, expectedExtensions, type.Status switch
            {
                FileTypeStatus.Empty => "The file is empty, so there is no content to compare the extension with.",
                FileTypeStatus.Unavailable => "The content could not be read, so the extension was not compared.",
                _ => "The content's type was not recognised, so the extension was not compared.",
            });
        }

        // A generic extension is compatible with any content, by definition. Saying
        // "does not usually have" would only create noise.
        if (s_genericExtensions.Contains(extension))
        {
            // The set ignores case, so ".DAT" next to content identified as PDF stops here as
            // NotAssessed before any comparison is made.
            return NotAssessed(extension, expectedExtensions,
                $"\"{shown}\" is a generic extension that does not name a file type, so it was not compared. The content was identified as {reading.Type.Name}.");
        }

        // This test comes before the confidence check, so a low or medium confidence reading can
        // still confirm an extension; only a contradiction needs high confidence.
        if (Accepts(reading, extension))
        {
            return new ExtensionCheck
            {
                Status = ExtensionCheckStatus.Consistent,
                Extension = extension,
                ExpectedExtensions = expectedExtensions,
                Explanation = $"\"{shown}\" is a usual extension for this content ({reading.Type.Name}).",
            };
        }

        // The extension does not fit the main reading. Contradicting the claimed
        // extension needs an identification made with high confidence.
        if (reading.Confidence != IdentificationConfidence.High)
        {
            // Lower is only reached here with a confidence other than High, so the text reads
            // "medium" or "low".
            return NotAssessed(extension, expectedExtensions,
                $"The content was identified as {reading.Type.Name} with only {Lower(reading.Confidence)} confidence, which is not enough to compare it with \"{shown}\".");
        }

        // An alternative reading may fit while the main one does not. Such an
        // extension is not a mismatch.
        var compatible = type.Status == FileTypeStatus.Ambiguous
            ? type.Alternatives.FirstOrDefault(candidate => Accepts(candidate, extension))
            : null;
        // Alternatives are only searched for an Ambiguous result, and the first accepting one in
        // list order is named; for example, a high confidence main reading that rejects ".txt"
        // with an alternative that accepts it yields Consistent, not Mismatch.
        if (compatible is not null)
        {
            return new ExtensionCheck
            {
                Status = ExtensionCheckStatus.Consistent,
                Extension = extension,
                ExpectedExtensions = expectedExtensions,
                Explanation = $"\"{shown}\" fits one of the formats this content can be read as ({compatible.Type.Name}).",
            };
        }

        // Reached only when the extension is present, not generic, rejected by a high confidence
        // main reading and rejected by every alternative.
        return new ExtensionCheck
        {
            Status = ExtensionCheckStatus.Mismatch,
            Extension = extension,
            ExpectedExtensions = expectedExtensions,
            // A name and a content need not agree: files are renamed and re-saved with a
            // wrong extension all the time. The finding is offered as something to decide
            // about, never as a reason to act -- Windows chooses how a file opens BY its
            // extension, so it would be handled as "{extension}".
            Explanation = $"The content was identified as {reading.Type.Name}, which does not normally have the extension \"{shown}\". " +
                $"Windows chooses how to open a file by its extension, so it would be handled as a \"{shown}\" file. " +
                "Files are often renamed or saved with the wrong extension; a mismatch alone does not mean the file is harmful.",
        };
    }

    /// <summary>
    /// A type found in KnownFileTypes is judged solely by its AcceptedExtensions, even if the
    /// match's own Extensions would allow the extension; only an unfound id falls back to the
    /// match's list, compared ignoring case.
    /// </summary>
    private static bool Accepts(FileTypeMatch match, string extension)
    {
        var known = KnownFileTypes.Find(match.Type.Id);
        return known is not null
            ? known.AcceptedExtensions.Contains(extension)
            : match.Type.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shared by the three refusals to compare: no usable reading, a generic extension and too
    /// little confidence.
    /// </summary>
    private static ExtensionCheck NotAssessed(
        string extension, IReadOnlyList<string> expected, string explanation) =>
        new()
        {
            Status = ExtensionCheckStatus.NotAssessed,
            Extension = extension,
            ExpectedExtensions = expected,
            Explanation = explanation,
        };

    /// <summary>
    /// Any value other than Medium or High reads as "low".
    /// </summary>
    private static string Lower(IdentificationConfidence confidence) => confidence switch
    {
        IdentificationConfidence.Medium => "medium",
        IdentificationConfidence.High => "high",
        _ => "low",
    };
}
