/*
 * Turns Win32 paths into extended-length form so that later opens see the exact characters given,
 * and turns them back for display. For accepts only paths that are already fully qualified and
 * rewrites their prefix. ForAnySpelling first rejects folder names whose trailing dot or space
 * would be dropped. It then passes an exactly spelled path straight to For, or makes the path full
 * with Path.GetFullPath while restoring the final name's trailing dots and spaces. ForDisplay
 * reverses the drive and UNC forms and leaves every other spelling unchanged, and no method keeps
 * any state.
 */
using System;
using System.IO;

namespace FileScope.Windows;

/// <summary>
/// Builds and reads the extended-length Win32 paths used to reach files whose names the
/// Windows API would otherwise rewrite or refuse.
/// </summary>
public static class ExtendedLengthPath
{
    /// <summary>
    /// The prefix for a path taken literally, without parsing or normalization.
    /// </summary>
    internal const string Prefix = @"\\?\";

    /// <summary>
    /// The prefix for a path on the server named by a UNC path.
    /// </summary>
    internal const string UncPrefix = @"\\?\UNC\";

    /// <summary>
    /// The prefix for a device path. Unlike an extended-length path, Windows still normalizes it.
    /// </summary>
    private const string DevicePrefix = @"\\.\";

    /// <summary>
    /// Returns <paramref name="path"/> as an extended-length path, or throws when the path is
    /// not fully qualified.
    /// </summary>
    /// <param name="path">
    /// A fully qualified local (<c>C:\</c>) or UNC (<c>\\server\share</c>) path. A path that
    /// already carries the extended-length prefix is returned as given; a device path gets the
    /// extended-length prefix in place of its own.
    /// </param>
    /// <remarks>
    /// <para>
    /// An extended-length path makes Windows take the characters it is given at face value. The
    /// file system still enforces its own limits: NTFS cannot hold a name longer than 255
    /// characters whatever the API accepts.
    /// </para>
    /// <para>
    /// The prefix does not create a drive in the device namespace. It opens the same ordinary
    /// file paths through a path that is not normalized: dots, double backslashes, the maximum
    /// path length and characters reserved by the shell keep their literal meaning.
    /// </para>
    /// <para>
    /// Only fully qualified paths are accepted. Relative names would be resolved against the
    /// process's current directory, which a handle-based scan must not depend on.
    /// </para>
    /// </remarks>
    public static string For(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path, nameof(path));

        // An already extended path is returned unchanged even when what follows the prefix is not
        // a drive or UNC path, so For's own output can be passed back in.
        if (path.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return path;
        }

        // A device path swaps its four-character prefix for the extended one, so \\.\C:\x becomes
        // \\?\C:\x.
        if (path.StartsWith(DevicePrefix, StringComparison.Ordinal))
        {
            return string.Concat(Prefix.AsSpan(), path.AsSpan(DevicePrefix.Length));
        }

        // The extended and device prefixes also begin with two backslashes, so they must be tested
        // before this branch; otherwise \\?\C:\x would become \\?\UNC\?\C:\x. Only the two leading
        // backslashes are replaced, so \\server\share\f becomes \\?\UNC\server\share\f.
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return string.Concat(UncPrefix.AsSpan(), path.AsSpan(2));
        }

        // Only a drive letter followed by a colon and a backslash counts as local; C:file and
        // relative names such as dir\file fall through to the exception.
        if (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\')
        {
            return Prefix + path;
        }

        throw new ArgumentException($"'{path}' is not a fully qualified Windows path.", nameof(path));
    }

    /// <summary>
    /// Returns <paramref name="path"/> as an extended-length path for any documented Win32
    /// path spelling.
    /// </summary>
    /// <param name="path">
    /// A local path, UNC path, extended-length path or DOS device path.
    /// </param>
    /// <remarks>
    /// <para>
    /// Windows folder names may not end in a dot or a space. The ordinary path parser silently
    /// removes such characters, so a request for <c>Folder./file.txt</c> can be satisfied by
    /// <c>Folder/file.txt</c>. This method rejects only the folder components that would be
    /// changed. A final file name such as <c>report.</c> is kept as given.
    /// </para>
    /// <para>
    /// The path is not subject to the legacy 260-character limit. A path that is not already
    /// spelled exactly is made full first, which resolves <c>.</c> and <c>..</c> components.
    /// </para>
    /// </remarks>
    public static string ForAnySpelling(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path, nameof(path));

        // Extended paths skip the folder check because they are taken literally, and nothing is
        // removed from their names.
        if (!path.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // Only the directory part is scanned, split on both separator kinds, so a final name
            // such as report. is never checked; for C:\Folder.\file.txt the components are C: and
            // Folder., and the second one throws.
            foreach (var range in Path.GetDirectoryName(path.AsSpan()).SplitAny("\\/"))
            {
                var component = Path.GetDirectoryName(path.AsSpan())[range];
                // Empty, . and .. components carry no trailing character to lose, and .. is
                // resolved later by Path.GetFullPath.
                if (component.Length == 0 ||
                    component.SequenceEqual(".") ||
                    component.SequenceEqual(".."))
                {
                    continue;
                }
                if (component[^1] == '.' || component[^1] == ' ')
                {
                    throw new ArgumentException(
                        "The path is ambiguous: Windows would drop the trailing dot or space " +
                        $"of the folder name '{Path.GetDirectoryName(path.AsSpan())[range]}'.",
                        nameof(path));
                }
            }
        }

        // Exact spellings go straight to For. Anything else, including a relative path, is made
        // full by Path.GetFullPath against the process's current directory before the prefix is
        // added.
        return IsSpelledExactly(path) ? For(path) : For(FullPathKeepingTheName(path));
    }

    /// <summary>
    /// The form an extended-length path should be shown in: the drive- or UNC-style spelling
    /// that users and log readers expect.
    /// </summary>
    public static string ForDisplay(string extendedPath)
    {
        ArgumentNullException.ThrowIfNull(extendedPath);

        if (extendedPath.StartsWith(UncPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return @"\\" + extendedPath[UncPrefix.Length..];
        }

        // The drive form needs a letter, a colon and a backslash right after the prefix, so
        // \\?\C:\x becomes C:\x, while volume GUID and other device spellings are returned
        // unchanged.
        if (extendedPath.StartsWith(Prefix, StringComparison.Ordinal) &&
            extendedPath.Length >= 7 &&
            char.IsAsciiLetter(extendedPath[4]) &&
            extendedPath[5] == ':' &&
            extendedPath[6] == '\\')
        {
            return extendedPath[Prefix.Length..];
        }

        return extendedPath;
    }

    /// <summary>
    /// Recognizes exact special spellings that must not be re-serialized by the ordinary path
    /// parser. A path containing <c>/</c>, an empty component or a <c>.</c> / <c>..</c>
    /// component represents a string the legacy Win32 parser could normalize, so it is not
    /// returned by the fast path.
    /// </summary>
    private static bool IsSpelledExactly(string path)
    {
        // Extended paths count as exact whatever they contain, because For returns them without
        // parsing. A device path is normalized by Windows, so its "." component below sends it to
        // Path.GetFullPath like any other spelling.
        if (path.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return true;
        }
        // A forward slash, or a path that is not fully qualified, needs the full-path resolution
        // in ForAnySpelling.
        if (path.Contains('/') || !Path.IsPathFullyQualified(path))
        {
            return false;
        }

        // The two leading backslashes of a UNC path are removed first so that they do not show up
        // as empty components.
        var withoutUncPrefix = path.StartsWith(@"\\", StringComparison.Ordinal)
            ? path.AsSpan(2)
            : path.AsSpan();
        foreach (var range in withoutUncPrefix.Split('\\'))
        {
            var component = withoutUncPrefix[range];
            // Any empty, . or .. component makes the path inexact. C:\a\\b, C:\a\..\b and C:\a\
            // all return false, and so does the drive root C:\, whose last component is empty.
            if (component.Length == 0 ||
                component.SequenceEqual(".") ||
                component.SequenceEqual(".."))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the full path while keeping the trailing dots and spaces of the final name,
    /// which the ordinary path parser would drop.
    /// </summary>
    private static string FullPathKeepingTheName(string path)
    {
        // Example: for C:\a\report. the full path is C:\a\report, the original name is report. and
        // the trimmed name is report, so the dot is appended again to give C:\a\report..
        var fullPath = Path.GetFullPath(path);
        var originalFileName = Path.GetFileName(path.AsSpan());
        var originalWithoutTrailing = originalFileName.TrimEnd(". ");
        // The full path is returned unchanged when the name consists only of dots and spaces, when
        // it has no trailing ones, or when Path.GetFullPath produced a different final name, so
        // nothing is appended to the wrong component.
        if (originalWithoutTrailing.Length == 0 ||
            originalWithoutTrailing.Length >= originalFileName.Length ||
            !Path.GetFileName(fullPath.AsSpan()).SequenceEqual(originalWithoutTrailing))
        {
            return fullPath;
        }

        // GetFullPath normalized every component; only the trailing characters it removed from
        // the final component are restored.
        return string.Concat(fullPath.AsSpan(), originalFileName[originalWithoutTrailing.Length..]);
    }
}
