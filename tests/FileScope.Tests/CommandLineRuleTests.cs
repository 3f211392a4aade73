/*
 * The rules the command line rests on: which exit code each result earns, and what the parser
 * accepts beyond the refusals the job tests show.
 */
using FileScope.Cli;

namespace FileScope.Tests;

/// <summary>
/// Exit codes are checked by passing hand-built results to FileScopeApp.ExitCodeFor, each a variant
/// of one baseline result with a single field changed. The parser tests call CommandLine.Parse
/// directly and compare the options it returns with an expected value, or check the error it
/// produces.
/// </summary>
public sealed class CommandLineRuleTests
{
    /// <summary>
    /// The baseline sets every layer to a status that earns exit code 0. Each row below changes one
    /// field with `with`.
    /// </summary>
    private static readonly FileInspectionResult s_complete = new()
    {
        RequestedPath = "a.txt",
        Status = InspectionStatus.Completed,
        StartedAtUtc = DateTimeOffset.UnixEpoch,
        Duration = TimeSpan.Zero,
        Stability = ContentStability.Stable,
        Metadata = new FileMetadata { Name = "a.txt" },
        Type = new FileTypeResult { Status = FileTypeStatus.Unrecognized },
        Extension = new ExtensionCheck { Status = ExtensionCheckStatus.NotAssessed, Explanation = "-" },
        Hash = new HashResult { Status = HashStatus.NotRequested },
        Signature = new SignatureResult { Status = SignatureStatus.NotSigned },
        MarkOfTheWeb = new MarkOfTheWebResult { Status = MarkOfTheWebStatus.Absent },
    };

    /// <summary>
    /// Code 3 means the file could not be inspected. Code 4 means changed content or a layer that
    /// could not give a result. An invalid signature still earns 0, unlike Unverifiable and
    /// Inaccessible.
    /// </summary>
    public static TheoryData<string, FileInspectionResult, int> ExitCodes => new()
    {
        { "complete", s_complete, 0 },
        { "not found", s_complete with { Status = InspectionStatus.NotFound }, 3 },
        { "online only", s_complete with { Status = InspectionStatus.OnlineOnly }, 3 },
        { "changed", s_complete with { Stability = ContentStability.Changed }, 4 },
        { "type unavailable", s_complete with { Type = new FileTypeResult { Status = FileTypeStatus.Unavailable } }, 4 },
        { "hash withheld", s_complete with { Hash = new HashResult { Status = HashStatus.FileChanged } }, 4 },
        { "hash unavailable", s_complete with { Hash = new HashResult { Status = HashStatus.Unavailable } }, 4 },
        { "signature unverifiable", s_complete with { Signature = new SignatureResult { Status = SignatureStatus.Unverifiable } }, 4 },
        { "signature inaccessible", s_complete with { Signature = new SignatureResult { Status = SignatureStatus.Inaccessible } }, 4 },
        { "signature invalid", s_complete with { Signature = new SignatureResult { Status = SignatureStatus.Invalid } }, 0 },
        { "mark unavailable", s_complete with { MarkOfTheWeb = new MarkOfTheWebResult { Status = MarkOfTheWebStatus.Unavailable } }, 4 },
    };

    [Theory]
    [MemberData(nameof(ExitCodes))]
    public void Exit_code_follows_status_and_layers(string because, FileInspectionResult result, int expected)
        => Assert.True(expected == FileScopeApp.ExitCodeFor(result), because);

    [Fact]
    public void Parser_maps_each_option_and_takes_a_path_after_double_dash_literally()
    {
        // "--" ends option parsing, so "-name" becomes the path instead of an unknown option.
        var options = CommandLine.Parse(
            ["--no-hash", "--no-signature", "--no-motw", "--allow-cloud-download", "--json", "--", "-name"], out var error);

        Assert.Null(error);
        Assert.Equal(
            new CommandLineOptions
            {
                Path = "-name", Json = true, ComputeSha256 = false, VerifySignature = false,
                ReadMarkOfTheWeb = false, AllowCloudDownload = true,
            },
            options);
    }

    [Fact]
    public void Parser_honours_help_only_when_the_whole_line_is_valid()
    {
        // --help is not honoured while another argument is invalid; the parse returns null and
        // sets an error.
        Assert.Null(CommandLine.Parse(["--help", "--bogus"], out var error));
        Assert.NotNull(error);
        // A bare "-" is taken as a path, not as an option.
        Assert.Equal("-", CommandLine.Parse(["-"], out _)?.Path);
    }
}
