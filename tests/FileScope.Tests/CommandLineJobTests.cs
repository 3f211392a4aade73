/*
 * The command-line jobs, each run through FileScopeApp with the inspector the program composes
 * (WindowsFileInspector.Create: the stand-in off Windows) on files the test writes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using FileScope.Cli;
using FileScope.Windows;

namespace FileScope.Tests;

/// <summary>
/// Each test passes arguments to FileScopeApp through RunAsync and checks the exit code plus the
/// text written to standard output or standard error. The JSON tests parse the output and read one
/// property per layer, which shows the shape of the machine-readable report. The final test calls
/// the library inspector directly with a recording progress sink and checks the order of the stages
/// it reports.
/// </summary>
public sealed class CommandLineJobTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh folder, and Dispose removes it after the test.
    /// </summary>
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Output and error are captured in separate writers, so a test can tell which stream a message
    /// went to. The version "1.2.3" and the UTC time zone are fixed so that the output can be
    /// compared exactly.
    /// </summary>
    private static async Task<(int Code, string Output, string Error)> RunAsync(
        string[] args, CancellationToken cancellationToken = default)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = await FileScopeApp.RunAsync(
            args, output, error, () => WindowsFileInspector.Create(null), "1.2.3", TimeZoneInfo.Utc, cancellationToken);
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public async Task Human_report_shows_type_mismatch_hash_origin_and_findings()
    {
        var path = _folder.Write("report.txt", Samples.Pdf);
        // The companion Zone.Identifier names zone 3 and a source URL. The report shows both of
        // these as the mark of the web.
        _folder.Write("report.txt:Zone.Identifier", Samples.ZoneIdentifier(3, "https://example.com/report.pdf"));

        var (code, output, _) = await RunAsync([path]);

        Assert.Equal(0, code);
        Assert.Contains("PDF document", output);
        // The content is PDF while the name ends in .txt, so the extension is reported as a
        // mismatch and a finding is raised.
        Assert.Contains(".txt (MISMATCH)", output);
        Assert.Contains(Convert.ToHexStringLower(SHA256.HashData(Samples.Pdf)), output);
        Assert.Contains("Present: Internet zone (ZoneId 3)", output);
        Assert.Contains("https://example.com/report.pdf", output);
        Assert.Contains("Came from the internet", output);
        Assert.Contains("Extension does not match the content", output);
    }

    [Fact]
    public async Task Json_report_carries_schema_version_and_each_layer()
    {
        // An executable sample under an .exe name gives type id "pe" and a consistent extension.
        // No Zone.Identifier is written, so the mark is absent.
        var path = _folder.Write("setup.exe", Samples.Executable);

        var (code, output, _) = await RunAsync(["--json", path]);

        Assert.Equal(0, code);
        var root = JsonDocument.Parse(output).RootElement;
        Assert.Equal(1, root.GetProperty("schemaVersion").GetInt32());
        Assert.Equal("1.2.3", root.GetProperty("tool").GetProperty("version").GetString());
        Assert.Equal("completed", root.GetProperty("status").GetString());
        Assert.Equal("pe", root.GetProperty("type").GetProperty("match").GetProperty("id").GetString());
        Assert.Equal("consistent", root.GetProperty("extension").GetProperty("status").GetString());
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Samples.Executable)),
            root.GetProperty("hash").GetProperty("sha256").GetString());
        Assert.Equal("absent", root.GetProperty("markOfTheWeb").GetProperty("status").GetString());
    }

    [Fact]
    public async Task Each_no_option_leaves_its_layer_out()
    {
        var path = _folder.Write("notes.txt", Samples.Text);
        _folder.Write("notes.txt:Zone.Identifier", Samples.ZoneIdentifier(3, "https://example.com/"));

        // A Zone.Identifier exists, yet --no-motw leaves it as notChecked. Without hashing the
        // content is never read, so stability is notRead.
        var (code, output, _) = await RunAsync(["--no-hash", "--no-signature", "--no-motw", "--json", path]);

        Assert.Equal(0, code);
        var root = JsonDocument.Parse(output).RootElement;
        Assert.Equal("notRead", root.GetProperty("stability").GetString());
        Assert.Equal("notRequested", root.GetProperty("hash").GetProperty("status").GetString());
        Assert.Equal("notChecked", root.GetProperty("signature").GetProperty("status").GetString());
        Assert.Equal("notChecked", root.GetProperty("markOfTheWeb").GetProperty("status").GetString());
    }

    [Fact]
    public async Task Help_and_version_need_no_path()
    {
        var help = await RunAsync(["--help"]);
        var version = await RunAsync(["--version"]);

        Assert.Equal(0, help.Code);
        Assert.Contains("Usage: filescope <path>", help.Output);
        Assert.Equal(0, version.Code);
        Assert.Equal("filescope 1.2.3", version.Output.TrimEnd());
    }

    [Theory]
    [InlineData("--bogus", "x", "Unknown option '--bogus'")]
    [InlineData("a", "b", "Only one file can be inspected at a time.")]
    [InlineData("", null, "The file path is empty.")]
    [InlineData(null, null, "No file was given.")]
    public async Task Bad_command_line_exits_with_2(string? first, string? second, string message)
    {
        // Null arguments are dropped, so the last case passes no arguments at all and the third
        // passes a single empty string.
        string[] args = [.. new[] { first, second }.OfType<string>()];

        var (code, output, error) = await RunAsync(args);

        Assert.Equal(2, code);
        // A bad command line writes nothing to standard output; only the error stream explains
        // why.
        Assert.Empty(output);
        Assert.Contains(message, error);
    }

    [Fact]
    public async Task Cancellation_exits_with_130()
    {
        var path = _folder.Write("notes.txt", Samples.Text);

        // The token is already cancelled before the run starts, and that alone gives 130.
        var (code, _, error) = await RunAsync([path], new CancellationToken(canceled: true));

        Assert.Equal(130, code);
        Assert.Contains("cancelled", error);
    }

    [Fact]
    public async Task Library_call_reports_progress_stage_by_stage()
    {
        var path = _folder.Write("notes.txt", Samples.Text);
        var progress = new RecordingProgress();

        // Called without the command line, the inspector still goes through all six stages.
        var result = await WindowsFileInspector.Create().InspectAsync(path, progress);

        Assert.Equal(InspectionStatus.Completed, result.Status);
        Assert.Equal(Path.GetFileName(path), result.Metadata.Name);
        // Distinct keeps the order in which each stage first appears, so this checks the order as
        // well as the set.
        Assert.Equal(
            [InspectionStage.Opening, InspectionStage.ReadingMetadata, InspectionStage.IdentifyingType,
             InspectionStage.Hashing, InspectionStage.VerifyingSignature, InspectionStage.ReadingMarkOfTheWeb],
            progress.Reports.Select(report => report.Stage).Distinct());
        Assert.Contains(progress.Reports, report => report.Fraction == 1);
    }

    /// <summary>Keeps every report in the order it was made, on the reporting thread.</summary>
    private sealed class RecordingProgress : IProgress<InspectionProgress>
    {
        public List<InspectionProgress> Reports { get; } = [];

        /// <summary>
        /// Reports are added on the calling thread, so they are all present when InspectAsync
        /// returns.
        /// </summary>
        public void Report(InspectionProgress value) => Reports.Add(value);
    }
}
