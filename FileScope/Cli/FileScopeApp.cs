/*
 * Runs one invocation: parse, answer help or version, build an inspection request, call the
 * injected inspector, render the result as JSON or text, and map it to an exit code. The inspector
 * factory, writers, version and time zone arrive as parameters, so the flow does not depend on the
 * real console or file system. Parse errors, cancellation and exceptions each leave through the
 * error writer with their own code.
 */
using FileScope.Contracts;
using FileScope.Core;
using FileScope.Core.Reporting;
using FileScope.Windows;

namespace FileScope.Cli;

/// <summary>
/// The command-line front end. It only inspects one file per invocation, writes no files and changes nothing on disk.
///
/// Exit codes:
///  0  the file was inspected completely;
///  1  internal error;
///  2  invalid command line;
///  3  the file could not be inspected (not found, access denied, in use, not a file, invalid path, online-only);
///  4  the file was inspected but part of the result is missing (it changed while being read, or a layer failed).
/// Findings never change the exit code: findings report what a file is, not whether it is safe.
/// </summary>
internal static class FileScopeApp
{
    internal static async Task<int> RunAsync(
        IReadOnlyList<string> args,
        TextWriter output,
        TextWriter error,
        Func<IFileInspector> createInspector,
        string version,
        TimeZoneInfo timeZone,
        CancellationToken cancellationToken)
    {
        // When Parse returns null, problem always holds the message.
        var options = CommandLine.Parse(args, out var problem);
        if (options is null)
        {
            await error.WriteLineAsync($"filescope: {problem}");
            await error.WriteLineAsync("Run 'filescope --help' for usage.");
            return 2;
        }

        // Help is checked before version, so a command line with both prints only the help.
        if (options.ShowHelp)
        {
            await output.WriteLineAsync(HelpText.Full(version));
            return 0;
        }

        if (options.ShowVersion)
        {
            await output.WriteLineAsync($"filescope {version}");
            return 0;
        }

        // The '!' holds because Parse returns options without a path only when help or version is
        // set, and both have returned above.
        var request = new FileInspectionRequest(options.Path!)
        {
            ComputeSha256 = options.ComputeSha256,
            VerifySignature = options.VerifySignature,
            ReadMarkOfTheWeb = options.ReadMarkOfTheWeb,
            AllowCloudDownload = options.AllowCloudDownload,
        };

        FileInspectionResult result;
        try
        {
            // The inspector is created only here, so invalid command lines, help and version never
            // construct one.
            result = await createInspector().InspectAsync(request, cancellationToken: cancellationToken);
        }
        catch (OperationCanceledException)
        {
            await error.WriteLineAsync("filescope: cancelled.");
            return 130;
        }
        catch (Exception exception)
        {
            // The exception message is escaped and capped at 1024 characters before it is shown.
            await error.WriteLineAsync("filescope: internal error: " + exception.GetType().Name + ": " + DisplayText.Escape(exception.Message, 1024));
            return 1;
        }

        if (options.Json)
        {
            await JsonReportWriter.WriteAsync(result, output, options.ComputeSha256, options.VerifySignature, version, cancellationToken);
        }
        else
        {
            new HumanRenderer(output, timeZone).Render(result, version);
        }

        // The exit code is chosen after rendering, so the report is written even for codes 3 and
        // 4.
        return ExitCodeFor(result);
    }

    /// <summary>The exit code for a result. Findings alone never change it.</summary>
    internal static int ExitCodeFor(FileInspectionResult result)
    {
        // Any status other than Completed gives 3, whatever the other layers say.
        if (result.Status != InspectionStatus.Completed)
        {
            return 3;
        }

        // Layers that were skipped or cannot apply do not count. For example, --no-hash gives
        // NotRequested, which is not listed, so a fully read file still returns 0. An Unrecognized
        // type is also complete; only Unavailable marks it missing.
        var incomplete = result.Stability == ContentStability.Changed
            || result.Type.Status == FileTypeStatus.Unavailable
            || result.Hash.Status is HashStatus.FileChanged or HashStatus.Unavailable
            || result.Signature.Status is SignatureStatus.Unverifiable or SignatureStatus.Inaccessible
            || result.MarkOfTheWeb.Status == MarkOfTheWebStatus.Unavailable;

        return incomplete ? 4 : 0;
    }
}
