/*
 * Turns text into the one path to inspect, or into the sentence that says why it cannot be one.
 * Exact text (a start path or a dropped file) is taken as given. Typed or pasted text is trimmed
 * and loses one pair of surrounding quotes, as Windows' "Copy as path" adds them. Either is
 * refused when it is empty, holds several lines, or holds a character no Windows path can hold.
 */
namespace FileScope.Presentation.Input;

/// <summary>A path parsed from text, or why the text is not one.</summary>
public sealed class PathInput
{
    /// <summary>
    /// The characters besides the control characters below U+0020 that Windows refuses anywhere
    /// in a path. The question mark is not among them, because the \\?\ prefix uses it.
    /// </summary>
    private const string RefusedCharacters = "\"<>|*";

    private PathInput(string? path, string? error)
    {
        Path = path;
        Error = error;
    }

    /// <summary>Whether the text is a path to inspect.</summary>
    public bool IsValid => Path is not null;

    /// <summary>The path to inspect, or null when the text was refused.</summary>
    public string? Path { get; }

    /// <summary>Why the text was refused, as a sentence for the path caption; null for a path.</summary>
    public string? Error { get; }

    /// <summary>Parses text as one path.</summary>
    /// <param name="text">The text; null reads as empty.</param>
    /// <param name="exact">True for a start path or a dropped file, taken as given; false for typed or pasted text.</param>
    public static PathInput Parse(string? text, bool exact)
    {
        var path = text ?? string.Empty;
        if (!exact)
        {
            // A pasted path often ends in a line break, and "Copy as path" quotes it.
            path = path.Trim();
            if (path.Length >= 2 && path[0] == '"' && path[^1] == '"')
            {
                path = path[1..^1];
            }
        }

        if (path.Length == 0)
        {
            return new PathInput(null, "Enter the path of a file to inspect.");
        }

        // Line breaks are control characters too, but several lines are usually several paths.
        if (path.AsSpan().IndexOfAny('\r', '\n') >= 0)
        {
            return new PathInput(null, "The text has more than one line. Enter the path of one file.");
        }

        foreach (var character in path)
        {
            if (character < ' ' || RefusedCharacters.Contains(character))
            {
                return new PathInput(null,
                    "The character " + DisplayText.Reveal(character.ToString(), 16) + " cannot be part of a Windows path.");
            }
        }

        return new PathInput(path, null);
    }
}
