/*
 * The desktop's jobs on the view-model side, each driven through MainViewModel over the inspector
 * the program composes (WindowsFileInspector.Create: the stand-in off Windows) on files the test
 * writes. Only the clipboard, picker and shell are doubles; the online-only job runs Core's
 * FileInspector over a source that answers OnlineOnly, since no file here is online-only.
 */
using System.Security.Cryptography;
using System.Text;
using FileScope.Core.Inspection;
using FileScope.Core.Platform;
using FileScope.Presentation.ViewModels;

namespace FileScope.Presentation.Tests;

/// <summary>
/// Each test opens a WindowHarness, writes its files into the harness folder and drives
/// MainViewModel through a command or one of its async methods. It then drains the harness's UI
/// queue with Settle or Finish before checking the state, report, steps and messages. Some commands
/// are checked without a drain, which shows what the view model does at once, such as turning down
/// a path or ignoring a cancelled pick. The clipboard, picker and shell doubles record every call
/// and can be told to refuse, so the error messages are checked as well.
/// </summary>
public sealed class ViewModelJobTests
{
    [Fact]
    public void Typed_path_becomes_a_report_and_unusable_text_a_path_error()
    {
        using var window = new WindowHarness();
        var path = window.Write("report.txt", WindowHarness.Pdf);
        window.Write("report.txt:Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n"u8.ToArray());
        var model = window.ViewModel;

        // Leading spaces, the surrounding quotes and the trailing CRLF all have to be removed
        // before the path is used, or the run would not end in a report.
        model.PathText = $"  \"{path}\"\r\n";
        model.InspectCommand.Execute(null);
        window.Settle();

        Assert.Equal(ViewState.Report, model.State);
        var report = model.Report!;
        Assert.Equal("PDF document", report.Headline);
        // Stamp 0 carries the extension verdict, because the file is named .txt but holds PDF
        // bytes. Stamp 2 carries the origin that the Zone.Identifier write above supplies.
        Assert.Equal(("Does not match the content", "From the internet"), (report.Stamps[0].Value, report.Stamps[2].Value));
        Assert.Equal([StepKey.File, StepKey.Content, StepKey.Fingerprint, StepKey.Signature, StepKey.Origin],
            model.Steps.Select(step => step.Key));
        Assert.Contains(report.Findings, finding => finding.Title.Contains("internet", StringComparison.OrdinalIgnoreCase));
        Assert.StartsWith("Inspection complete. report.txt: PDF document. Its name does not match", model.Announcement);

        // No Settle follows, so the two-line refusal is set while the command runs. Assert.Same
        // shows that the earlier report stays on screen.
        model.PathText = path + "\n" + path;
        model.InspectCommand.Execute(null);

        Assert.Equal("The text has more than one line. Enter the path of one file.", model.PathStatus);
        Assert.Same(report, model.Report);
    }

    [Fact]
    public void Browse_inspects_the_picked_file_and_a_cancelled_pick_changes_nothing()
    {
        using var window = new WindowHarness();
        var path = window.Write("a.pdf", WindowHarness.Pdf);
        var model = window.ViewModel;

        // The first pick has no report to start from, so the picker is given a null folder. The
        // second pick is given the folder of the first report.
        window.Picker.Answer = path;
        model.BrowseCommand.Execute(null);
        window.Settle();
        var report = model.Report;
        // A null answer stands for a cancelled pick. No run starts and the same report object
        // remains.
        window.Picker.Answer = null;
        model.BrowseCommand.Execute(null);

        Assert.Equal([null, Path.GetDirectoryName(report?.FullPath)], window.Picker.StartFolders);
        Assert.Equal(ViewState.Report, model.State);
        Assert.Equal("a.pdf", report?.FileName);
        Assert.Same(report, model.Report);
    }

    [Fact]
    public void Drop_inspects_the_first_file_and_says_so_or_says_nothing_was_usable()
    {
        using var window = new WindowHarness();
        var first = window.Write("first.pdf", WindowHarness.Pdf);
        var second = window.Write("second.pdf", WindowHarness.Pdf);
        var model = window.ViewModel;

        // The blank entry is skipped and not counted, which is why the notice says 2 items for
        // three entries.
        window.Finish(model.InspectDroppedAsync(["", first, second]));

        Assert.Equal("first.pdf", model.Report?.FileName);
        Assert.Equal("2 items were dropped. FileScope inspects one file at a time, so it is showing the first: first.pdf.",
            model.Notice);

        // An entry of only whitespace counts as nothing usable. The notice changes but the
        // previous report stays.
        window.Finish(model.InspectDroppedAsync([" "]));

        Assert.StartsWith("Nothing that was dropped is a file on disk.", model.Notice);
        Assert.Equal("first.pdf", model.Report?.FileName);

        // A drop of exactly one file clears any earlier notice.
        window.Finish(model.InspectDroppedAsync([second]));

        Assert.Null(model.Notice);
        Assert.Equal("second.pdf", model.Report?.FileName);
    }

    [Fact]
    public void Start_path_is_inspected_and_no_path_leaves_the_start_screen()
    {
        using var window = new WindowHarness();
        var path = window.Write("a.pdf", WindowHarness.Pdf);
        var model = window.ViewModel;

        // StartupOptions.Default carries no path, so the start screen stays.
        window.Finish(model.InitializeAsync(StartupOptions.Default));
        Assert.Equal(ViewState.Empty, model.State);

        window.Finish(model.InitializeAsync(new StartupOptions { Path = path }));
        Assert.Equal(ViewState.Report, model.State);
        Assert.Equal("a.pdf", model.Report?.FileName);
    }

    [Fact]
    public void Progress_walks_the_five_steps_and_Stop_marks_where_the_run_was()
    {
        using var window = new WindowHarness();
        var path = window.Write("a.pdf", WindowHarness.Pdf);
        var model = window.ViewModel;
        List<StepKey> running = [];

        // Progress is posted to the harness queue, which runs only inside Finish or RunNext.
        // Handlers attached after the call therefore still see every step change to Running.
        var run = model.InspectPathAsync(path, allowCloudDownload: false);
        foreach (var step in model.Steps)
        {
            step.PropertyChanged += (_, _) =>
            {
                // Each key is recorded once, when it first runs, so the list gives the order in
                // which the steps started.
                if (step.State == StepState.Running && !running.Contains(step.Key))
                {
                    running.Add(step.Key);
                }
            };
        }
        window.Finish(run);

        Assert.Equal([StepKey.File, StepKey.Content, StepKey.Fingerprint, StepKey.Signature, StepKey.Origin], running);

        run = model.InspectPathAsync(path, allowCloudDownload: false);
        Assert.True(model.StopCommand.CanExecute(null));
        window.RunNext(); // the Opening stage: File is running
        // Stop arrives while the first stage is running. Finish then drains the cancelled run, so
        // the first step reads Stopped and the four later steps read Not reached.
        model.StopCommand.Execute(null);
        window.Finish(run);

        Assert.Equal(ViewState.Stopped, model.State);
        Assert.Equal(["Stopped", "Not reached", "Not reached", "Not reached", "Not reached"],
            model.Steps.Select(step => step.StateText));
        Assert.Equal("Inspection stopped. Nothing was changed.", model.Announcement);
        // Once the run has ended, Stop is disabled and Inspect is enabled again.
        Assert.False(model.StopCommand.CanExecute(null));
        Assert.True(model.InspectCommand.CanExecute(null));
    }

    [Fact]
    public void Missing_file_shows_the_failure_panel_and_try_again_reads_it_once_it_exists()
    {
        using var window = new WindowHarness();
        // The path is built but nothing is written yet, so the first run fails with File not
        // found.
        var path = Path.Combine(window.Folder, "later.pdf");
        var model = window.ViewModel;

        window.Finish(model.InspectPathAsync(path, allowCloudDownload: false));

        Assert.Equal(ViewState.Failure, model.State);
        Assert.Equal("File not found", model.Failure?.Title);
        Assert.Equal("Inspection failed. later.pdf: File not found.", model.Announcement);

        window.Write("later.pdf", WindowHarness.Pdf);
        // Inspect again repeats the last path. By now the file exists, so the failure clears and a
        // report replaces it.
        model.InspectAgainCommand.Execute(null);
        window.Settle();

        Assert.Equal(ViewState.Report, model.State);
        Assert.Null(model.Failure);
        Assert.Equal("PDF document", model.Report?.Headline);
    }

    [Fact]
    public void Online_only_file_gets_a_report_that_offers_the_download()
    {
        var source = new OnlineOnlySource();
        // The view model runs Core's FileInspector over the source below, so each open answers
        // OnlineOnly whatever path is given.
        using var window = new WindowHarness(new FileInspector(source));
        var model = window.ViewModel;

        window.Finish(model.InspectPathAsync("/cloud/plan.pdf", allowCloudDownload: false));

        Assert.True(model.Report?.IsOnlineOnly);
        Assert.Equal("Content not downloaded", model.Report?.Headline);
        // The report must offer the download before the command is run.
        Assert.True(model.DownloadAndInspectCommand.CanExecute(null));

        model.DownloadAndInspectCommand.Execute(null);
        window.Settle();

        // One entry for each open: the first run did not allow a download and the download command
        // did.
        Assert.Equal([false, true], source.Downloads);
    }

    [Fact]
    public void Copy_puts_the_report_hash_field_and_path_on_the_clipboard()
    {
        using var window = new WindowHarness();
        var path = window.Write("a.pdf", WindowHarness.Pdf);
        var model = window.ViewModel;
        // A completed report is required first, because the copy commands take their text from
        // model.Report.
        window.Finish(model.InspectPathAsync(path, allowCloudDownload: false));
        var fullPath = model.Report!.FullPath!;
        var location = model.Report.Steps[0].Fields.Single(field => field.Label == "Location");

        model.CopyReportCommand.Execute(null);
        model.CopyHashCommand.Execute(null);
        // Location holds the full path, so copying that field adds the same text as Copy path and
        // reports it as the full path.
        model.CopyFieldCommand.Execute(location);
        Assert.Equal("Copied the full path.", model.TransientMessage);
        model.CopyPathCommand.Execute(null);

        // The clipboard entries appear in the order the four commands ran. The hash is the
        // lowercase hex SHA-256 of the PDF bytes the test wrote.
        Assert.Equal(
            [model.Report.PlainText, Convert.ToHexStringLower(SHA256.HashData(WindowHarness.Pdf)), fullPath, fullPath],
            window.Clipboard.Texts);
        Assert.StartsWith("FileScope report\r\n================\r\na.pdf\r\nPDF document\r\n", window.Clipboard.Texts[0]);

        // Once the clipboard refuses, the double records nothing and the command shows an error
        // message instead.
        window.Clipboard.Accepts = false;
        model.CopyHashCommand.Execute(null);

        Assert.True(model.TransientMessageIsError);
        Assert.StartsWith("Could not copy", model.TransientMessage);
    }

    [Fact]
    public void Show_in_folder_hands_the_full_path_to_the_shell()
    {
        using var window = new WindowHarness();
        var path = window.Write("a.pdf", WindowHarness.Pdf);
        var model = window.ViewModel;
        window.Finish(model.InspectPathAsync(path, allowCloudDownload: false));
        var fullPath = model.Report!.FullPath!;

        // After a successful open no message is shown. Only the refused second call sets an error.
        window.Finish(model.ShowInFolderCommand.ExecuteAsync(null));
        Assert.Null(model.TransientMessage);
        window.Shell.Opens = false;
        window.Finish(model.ShowInFolderCommand.ExecuteAsync(null));

        // Both calls hand the shell the report's full path, including the one that fails.
        Assert.Equal([fullPath, fullPath], window.Shell.Shown);
        Assert.True(model.TransientMessageIsError);
        Assert.StartsWith("Could not open the folder.", model.TransientMessage);
    }

    [Fact]
    public void Dismiss_clears_the_notice()
    {
        using var window = new WindowHarness();
        // A drop holding only a blank entry is enough to raise a notice.
        window.Finish(window.ViewModel.InspectDroppedAsync([""]));
        Assert.NotNull(window.ViewModel.Notice);

        window.ViewModel.DismissNoticeCommand.Execute(null);

        Assert.Null(window.ViewModel.Notice);
    }

    /// <summary>A cloud provider's placeholder: online only, whatever is asked, and it records whether a download was allowed.</summary>
    private sealed class OnlineOnlySource : IFileSource
    {
        public List<bool> Downloads { get; } = [];

        public FileOpenOutcome Open(string requestedPath, bool allowCloudDownload, CancellationToken cancellationToken)
        {
            // The flag is recorded before the failure is returned, so Downloads counts every open
            // that was asked for.
            Downloads.Add(allowCloudDownload);
            // The failed outcome still carries metadata built from the requested path, so the
            // report has a name and path to show.
            return FileOpenOutcome.Failed(InspectionStatus.OnlineOnly, "The file is stored online only.",
                new FileMetadata { Name = Path.GetFileName(requestedPath), FullPath = requestedPath });
        }
    }
}
