/*
 * Tests a single file name, as text, for signs that it misleads a reader: a familiar extension
 * placed before one the system would run, long runs of spaces before the extension, characters
 * that look unlike what they are, and a trailing space or period. ExtensionOf is the shared
 * parser, and HiddenExtension and HasPaddingBeforeExtension both strip what it returns before
 * looking further. Both extension sets ignore case, so ".PDF.EXE" is treated like ".pdf.exe". Each
 * check stands alone and none touches a file.
 */
namespace FileScope.Core.Assessment;

/// <summary>
/// Examines a file name. Everything here reads the text as typed — a name is what
/// the user sees, and what makes a file easy or hard to recognise.
/// </summary>
public static class FileNames
{
    /// <summary>
    /// Extensions that make the system <i>run</i> a file: programs, scripts, shell
    /// shortcuts, installers, disk images, libraries and help.
    /// </summary>
    /// <remarks>
    /// Knowing that a name ends in one of these is <b>not</b> knowing that the file is
    /// harmful, and this list must never be used to say it is. It is used for one purpose
    /// only: pointing at a deception, where it goes with a familiar extension in the same
    /// name.
    /// </remarks>
    private static readonly HashSet<string> s_launchingExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".bat", ".cmd", ".cpl", ".msi", ".msp", ".msix",
        ".appx", ".appinstaller", ".js", ".jse", ".vbs", ".vbe", ".wsf", ".wsh", ".ps1",
        ".psm1", ".hta", ".lnk", ".url", ".jar", ".reg", ".application", ".gadget", ".inf",
        ".scf", ".msc", ".chm", ".iso", ".img", ".vhd", ".vhdx", ".xll", ".library-ms",
        ".settingcontent-ms", ".dll", ".sys", ".ocx",
    };

    /// <summary>Extensions a reader recognises as ordinary content.</summary>
    private static readonly HashSet<string> s_familiarExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf", ".odt",
        ".csv", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".mp3", ".mp4",
        ".mov", ".avi", ".wav", ".zip", ".rar", ".7z", ".html", ".htm", ".eml", ".msg",
    };

    /// <summary>The extension a name ends in, if it has one.</summary>
    public static string? ExtensionOf(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Only the last dot counts, so "a.tar.gz" gives ".gz". A name ending in a dot or with no
        // dot gives null, while ".profile" returns the whole name because a dot at index 0 still
        // starts an extension.
        int dot = name.LastIndexOf('.');
        return dot < 0 || dot == name.Length - 1 ? null : name[dot..];
    }

    /// <summary>
    /// Whether a name ends in an extension Windows will <i>run</i>.
    /// </summary>
    /// <remarks>
    /// This only means the file could take control of the machine. It is true of every
    /// program, script, installer and library a user owns, so by itself it says nothing
    /// about whether a file is safe and must never be turned into a warning.
    /// </remarks>
    public static bool IsLaunchingExtension(string? extension) =>
        extension is not null && s_launchingExtensions.Contains(extension);

    /// <summary>
    /// The familiar extension a name shows in front of a final extension that would run.
    /// </summary>
    /// <remarks>
    /// Recognises <c>document.pdf.exe</c>, and also names with spaces, underscores or
    /// hyphens between the two extensions, such as <c>document.pdf   .exe</c>. Returns
    /// <see langword="null"/> when the final extension would not run or the one before it
    /// is not a familiar one.
    /// </remarks>
    public static string? HiddenExtension(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        string? shown = ExtensionOf(name);
        if (!IsLaunchingExtension(shown))
            return null;

        // Padding between the familiar extension and the real one is swept away first.
        string without = name[..^shown!.Length].TrimEnd('\u0020', '\u00A0', '_', '-');
        string? declared = ExtensionOf(without);

        // A launching extension before another launching one, as in "setup.exe.exe", returns null
        // because only the familiar set is consulted.
        return declared is not null && s_familiarExtensions.Contains(declared) ? declared : null;
    }

    /// <summary>
    /// Whether the part of a name before its extension holds a run of eight or more
    /// spaces.
    /// </summary>
    /// <remarks>
    /// Ordinary, no-break and ideographic spaces all count. Runs that long push the
    /// extension out of sight and carry no meaning in ordinary naming.
    /// </remarks>
    public static bool HasPaddingBeforeExtension(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        string? shown = ExtensionOf(name);
        string without = shown is null ? name : name[..^shown.Length];

        int runOfSpaces = 0;
        foreach (char ch in without)
        {
            // Any other character resets the count, so seven spaces, a letter and seven more
            // spaces return false. Only the final extension is excluded, so eight spaces between
            // ".pdf" and a final ".exe" are found.
            runOfSpaces = ch is ' ' or '\u00A0' or '\u3000' ? runOfSpaces + 1 : 0;
            if (runOfSpaces >= 8)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The characters in a name whose appearance and meaning differ: invisible
    /// formatting, direction overrides, and lookalikes of everyday letters.
    /// </summary>
    /// <remarks>
    /// Each such character is listed once, in the order it first appears.
    /// </remarks>
    public static IReadOnlyList<int> DeceptiveCharacters(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        List<int>? found = null;
        // Runes keep a character outside the Basic Multilingual Plane as one code point; an
        // unpaired surrogate is enumerated as U+FFFD, so that is the value tested and reported.
        foreach (var rune in name.EnumerateRunes())
        {
            if (!DisplayText.IsDeceptive(rune.Value))
                continue;

            // The list is created only on the first hit, so a name with nothing to report
            // allocates nothing, and the linear Contains keeps first-appearance order.
            found ??= [];
            if (!found.Contains(rune.Value))
                found.Add(rune.Value);
        }

        return found ?? (IReadOnlyList<int>)[];
    }

    /// <summary>
    /// Whether a name ends in a space or a period.
    /// </summary>
    /// <remarks>
    /// The Win32 API removes trailing spaces and periods from a path during its own name
    /// handling, so ordinary programs can have trouble finding or opening such a file.
    /// </remarks>
    public static bool EndsWithDotOrSpace(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // An empty name returns false; only U+0020 counts as a space here, so a trailing no-break
        // space does not.
        return name.Length > 0 && name[^1] is ' ' or '.';
    }
}
