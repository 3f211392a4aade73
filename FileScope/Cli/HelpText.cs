/*
 * Holds the usage text printed for --help. It is a raw interpolated string whose only placeholder
 * is the version, and the indentation of its closing quotes is stripped from every line. Its
 * option names and exit codes restate what CommandLine and FileScopeApp implement, so a change in
 * either must be mirrored here.
 */
namespace FileScope.Cli;

/// <summary>The help text (English). Documents the exit codes, including the 4 (incomplete) one.</summary>
internal static class HelpText
{
    /// <summary>
    /// The parser also accepts -? and /? for help, which are not listed. Exit code 130 appears here
    /// but not in FileScopeApp's summary. Content lines must stay indented at least as far as the
    /// closing quotes, or the literal does not compile.
    /// </summary>
    internal static string Full(string version) => $"""
        FileScope {version}
        Tells you what a file actually is, without running, changing or uploading it.

        Usage: filescope <path> [--json] [--no-hash] [--no-signature] [--no-motw] [--allow-cloud-download]
               filescope --help | --version

        Arguments:
          <path>                   The file to inspect. Quote paths with spaces. Relative,
                                   UNC, long (\\?\) and Unicode paths are supported. Put
                                   -- before a name that starts with '-'.

        Options:
          --json                   Write the result as JSON (schema version 1) to standard output.
          --no-hash                Skip the SHA-256 hash (avoids reading the whole file).
          --no-signature           Skip Authenticode signature verification.
          --no-motw                Skip reading the Mark-of-the-Web (Zone.Identifier).
          --allow-cloud-download   Read online-only cloud files, which makes the cloud
                                   provider download them. Off by default.
          -h, --help               Show this help.
          --version                Show the version.

        Exit codes:
          0    The file was inspected completely.
          1    Internal error.
          2    Invalid command line.
          3    The file could not be inspected (not found, access denied, in use,
               not a file, invalid path, online-only, or another error).
          4    The file was inspected, but part of the result is missing: it changed
               while being read, or the type, hash, signature or Mark-of-the-Web
               could not be determined.
          130  Cancelled (Ctrl+C).

        Findings and signature results never change the exit code: FileScope reports
        what a file is, not whether it is safe. Signatures are verified offline;
        revocation is not checked online.
        """;
}
