/*
 * Turns the argument list into an immutable options record, one argument at a time, by copying it
 * with 'with'. It stops at the first error, so the caller gets either complete options or one
 * message, which FileScopeApp turns into exit code 2.
 */
using FileScope.Core;

namespace FileScope.Cli;

/// <summary>Parses the command line. The syntax is <c>filescope [options] &lt;path&gt;</c>.</summary>
internal static class CommandLine
{
    /// <summary>
    /// Parses <paramref name="args"/>. On failure returns <c>null</c> and sets <paramref name="error"/>; <c>--help</c>
    /// and <c>--version</c> are therefore only honoured when the command line as a whole is valid.
    /// </summary>
    internal static CommandLineOptions? Parse(IReadOnlyList<string> args, out string? error)
    {
        ArgumentNullException.ThrowIfNull(args);

        var options = new CommandLineOptions();
        // Once '--' has been seen, every later argument is taken as the path, including a second
        // '--' and names starting with '-'.
        var pathIsLiteral = false;
        error = null;

        foreach (var argument in args)
        {
            if (!pathIsLiteral && argument == "--")
            {
                pathIsLiteral = true;
                continue;
            }

            // Options are matched exactly and case-sensitively. Repeating a flag is harmless
            // because it only sets the same value again.
            if (!pathIsLiteral && IsOption(argument))
            {
                switch (argument)
                {
                    case "-h" or "-?" or "/?" or "--help":
                        options = options with { ShowHelp = true };
                        break;
                    case "--version":
                        options = options with { ShowVersion = true };
                        break;
                    case "--json":
                        options = options with { Json = true };
                        break;
                    case "--no-hash":
                        options = options with { ComputeSha256 = false };
                        break;
                    case "--no-signature":
                        options = options with { VerifySignature = false };
                        break;
                    case "--no-motw":
                        options = options with { ReadMarkOfTheWeb = false };
                        break;
                    case "--allow-cloud-download":
                        options = options with { AllowCloudDownload = true };
                        break;
                    default:
                        // The argument is echoed to the terminal, so it is escaped and capped at
                        // 100 characters.
                        error = $"Unknown option '{DisplayText.Escape(argument, 100)}'. To inspect a file whose name starts with '-', put '--' before it.";
                        return null;
                }

                continue;
            }

            // A second path is rejected, whether it comes before or after the options, rather than
            // silently replacing the first.
            if (options.Path is not null)
            {
                error = "Only one file can be inspected at a time.";
                return null;
            }

            // An empty or all-whitespace argument gets here because it is not an option, and it is
            // refused as a path.
            if (string.IsNullOrWhiteSpace(argument))
            {
                error = "The file path is empty.";
                return null;
            }

            options = options with { Path = argument };
        }

        // Help or version alone needs no path. Any other command line without one is an error.
        if (options.Path is null && !options.ShowHelp && !options.ShowVersion)
        {
            error = "No file was given.";
            return null;
        }

        return options;
    }

    /// <summary>
    /// A lone '-' is not an option, so it is read as a path. '/?' is the only slash form treated as
    /// an option, so other paths starting with '/' stay paths.
    /// </summary>
    private static bool IsOption(string argument)
        => (argument.StartsWith('-') && argument.Length > 1) || argument == "/?";
}
