/*
 * Drives a single-file inspection screen. Text from the path box, a drop, the picker or a launcher
 * is parsed and handed to InspectPathAsync, which resets the surfaces, runs the injected inspector
 * on a worker thread and maps its progress onto five step rows. Each run lives in _run, and Stop,
 * a newer run and Dispose clear or replace it and cancel its token. Late progress or results whose
 * run is no longer _run are dropped. A finished run becomes a report or a failure panel and
 * records the path and download choice that the again and download commands reuse. Command
 * availability is re-queried whenever State or Report changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FileScope.Contracts;
using FileScope.Presentation.Formatting;
using FileScope.Presentation.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FileScope.Presentation.Services;

namespace FileScope.Presentation.ViewModels;

/// <summary>
///     The main window's state and commands: the path box, a run's progress, its
///     report or failure, and the copy confirmations.
///     <para>
///         This type holds no link back to its view.
///     </para>
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>How long a copy confirmation stays before it steps aside on its own.</summary>
    public static readonly TimeSpan TransientMessageDuration = TimeSpan.FromSeconds(4);

    private readonly IFileInspector _inspector;
    private readonly IClipboardService _clipboard;
    private readonly IFilePickerService _picker;
    private readonly IShellService _shell;
    /// <summary>
    /// The source of time for the copy-confirmation timer and for ValueFormat.Current, so a
    /// substituted TimeProvider controls both.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// The context that was current when the model was built. OnUiThread posts timer callbacks to
    /// it, and runs them inline when it is null.
    /// </summary>
    private readonly SynchronizationContext? _context;

    /// <summary>
    /// The run in flight, or null. The reference checks in the progress callback and in Complete
    /// compare against this field to decide whether a run may still touch the screen.
    /// </summary>
    private InspectionRun? _run;
    /// <summary>
    /// Counter that numbers each new run.
    /// </summary>
    private int _generation;
    /// <summary>
    /// The one-shot timer that clears TransientMessage. It is replaced on each new message and
    /// disposed when a run starts or the model is disposed.
    /// </summary>
    private ITimer? _messageTimer;
    private bool _disposed;

    private string _pathText = string.Empty;
    private string? _pathError;
    private ViewState _state;
    private string? _inspectingName;
    private string _progressText = string.Empty;
    private double _progressValue;
    private bool _isProgressIndeterminate = true;
    private IReadOnlyList<StepViewModel> _steps;
    private ReportViewModel? _report;
    private FailureViewModel? _failure;
    private string? _announcement;
    private string? _transientMessage;
    private bool _transientMessageIsError;
    private string? _notice;

    /// <summary>
    /// Set only when a run completes as the current run: the inspector's resolved full path, or
    /// null when it resolved none. It feeds Browse's start folder and the again and download
    /// commands.
    /// </summary>
    private string? _lastPath;
    /// <summary>
    /// The download choice of that same run, which InspectAgain repeats.
    /// </summary>
    private bool _lastAllowedDownload;

    public MainViewModel(IFileInspector inspector, IClipboardService clipboard,
        IFilePickerService picker, IShellService shell, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(inspector);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(picker);
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(time);

        _inspector = inspector;
        _clipboard = clipboard;
        _picker = picker;
        _shell = shell;
        _time = time;
        _context = SynchronizationContext.Current;
        // Starts with five Waiting rows, so the step list is never empty before the first run.
        _steps = WaitingSteps();

        // These predicates read State, Report and _lastPath. RefreshCommands re-queries them only
        // when State or Report changes, so anything that changes _lastPath must happen before one
        // of those setters runs.
        InspectCommand = new RelayCommand(() => Fire(InspectTypedPathAsync()), () => !IsInspecting);
        StopCommand = new RelayCommand(Stop, () => IsInspecting);
        BrowseCommand = new RelayCommand(() => Fire(BrowseAsync()));
        InspectAgainCommand = new RelayCommand(() => Fire(InspectAgainAsync()), () => _lastPath is not null);
        DownloadAndInspectCommand = new RelayCommand(() => Fire(DownloadAndInspectAsync()),
            () => (Report?.IsOnlineOnly ?? false) && !IsInspecting);
        CopyReportCommand = new RelayCommand(CopyReport, () => Report is not null);
        CopyHashCommand = new RelayCommand(CopyHash, () => Report?.HasSha256 == true);
        CopyPathCommand = new RelayCommand(CopyPath, () => Report?.HasFullPath == true);
        CopyFieldCommand = new RelayCommand<FieldViewModel?>(CopyField, field => field?.CanCopy == true);
        ShowInFolderCommand = new AsyncRelayCommand(ShowInFolderAsync, () => Report?.HasFullPath == true);
        DismissNoticeCommand = new RelayCommand(() => Notice = null);
    }

    // ── Top bar ──────────────────────────────────────────────────────────

    /// <summary>The typed path. Editable even while inspecting.</summary>
    public string PathText
    {
        get => _pathText;
        set
        {
            // A null value is stored as an empty string. Only when SetProperty reports a change
            // are the stale error cleared and the two derived captions re-notified.
            if (SetProperty(ref _pathText, value ?? string.Empty))
            {
                // The error is about the old text.
                PathError = null;
                OnPropertyChanged(nameof(PathReveal));
                OnPropertyChanged(nameof(PathStatus));
            }
        }
    }

    /// <summary>
    ///     The typed path with its hidden characters revealed, or
    ///     <see langword="null"/> when it has none.
    /// </summary>
    public string? PathReveal
    {
        get
        {
            // Computed fresh on every read from _pathText, so the PathText setter must raise its
            // change for the caption to update.
            if (!DisplayText.ContainsHidden(_pathText))
            {
                return null;
            }
            return "This path contains hidden characters: " +
                   DisplayText.Reveal(_pathText, 4096, false);
        }
    }

    /// <summary>
    ///     Why the typed text cannot be used.
    ///     <para>
    ///         Set when the text cannot be parsed as a path, and cleared as soon as
    ///         the text is edited, so an error never outlives the text it was about.
    ///     </para>
    /// </summary>
    public string? PathError
    {
        get => _pathError;
        private set
        {
            if (SetProperty(ref _pathError, value))
            {
                OnPropertyChanged(nameof(HasPathError));
                OnPropertyChanged(nameof(PathStatus));
            }
        }
    }

    /// <summary>Whether the caption slot currently holds a problem rather than the path's reveal.</summary>
    public bool HasPathError => !string.IsNullOrEmpty(PathError);

    /// <summary>The caption slot: the error while there is one, the path's reveal otherwise.</summary>
    /// <remarks>
    ///     One string so the view binds a single slot and a screen reader hears one
    ///     statement for it, not two captions competing for the same region.
    /// </remarks>
    public string? PathStatus => PathError ?? PathReveal;

    // ── The view's single source of truth ─────────────────────────────────

    /// <summary>Which panel is on screen.</summary>
    public ViewState State
    {
        get => _state;
        private set
        {
            // IsInspecting and ShowsPath derive from State, so they are re-notified here, and the
            // command predicates that test IsInspecting are re-queried.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(IsInspecting));
                OnPropertyChanged(nameof(ShowsPath));
                RefreshCommands();
            }
        }
    }

    /// <summary>Whether a run is in flight.</summary>
    public bool IsInspecting => State is ViewState.Inspecting;

    /// <summary>Whether there is a run's path to show: during a run, with its report, or after a stop.</summary>
    public bool ShowsPath => State is
        ViewState.Inspecting or ViewState.Report or ViewState.Stopped;

    // ── Inspection ───────────────────────────────────────────────────────

    /// <summary>The name of the file the current run is inspecting, for the panel.</summary>
    public string? InspectingName
    {
        get => _inspectingName;
        private set => SetProperty(ref _inspectingName, value);
    }

    /// <summary>A one-line description of what that run is doing right now.</summary>
    public string ProgressText
    {
        get => _progressText;
        private set => SetProperty(ref _progressText, value);
    }

    /// <summary>
    ///     The bar's position, 0 through 1. Not announced: the step list already
    ///     says which stage is underway, in text a screen reader can read.
    /// </summary>
    public double ProgressValue
    {
        get => _progressValue;
        private set => SetProperty(ref _progressValue, value);
    }

    /// <summary>Whether the current stage reports no fraction for the bar to show.</summary>
    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set => SetProperty(ref _isProgressIndeterminate, value);
    }

    /// <summary>The five step rows for the list beside the bar.</summary>
    public IReadOnlyList<StepViewModel> Steps
    {
        get => _steps;
        private set => SetProperty(ref _steps, value);
    }

    /// <summary>The report of a usable run, once it finishes; <see langword="null"/> otherwise.</summary>
    public ReportViewModel? Report
    {
        get => _report;
        private set
        {
            if (SetProperty(ref _report, value))
            {
                RefreshCommands();
            }
        }
    }

    /// <summary>
    ///     The failure of the last run that could not produce a report;
    ///     <see langword="null"/> otherwise.
    /// </summary>
    public FailureViewModel? Failure
    {
        get => _failure;
        private set => SetProperty(ref _failure, value);
    }

    /// <summary>
    ///     What a screen reader should say happened, changed once per finished
    ///     or stopped run. Progress is never announced.
    /// </summary>
    public string? Announcement
    {
        get => _announcement;
        private set => SetProperty(ref _announcement, value);
    }

    // ── Copy confirmation and inline messages ─────────────────────────────

    /// <summary>"Copied…" or a copy failure; displayed only, never announced.</summary>
    public string? TransientMessage
    {
        get => _transientMessage;
        private set => SetProperty(ref _transientMessage, value);
    }

    /// <summary>Whether that message is an error, so the view can draw it in the error colour.</summary>
    public bool TransientMessageIsError
    {
        get => _transientMessageIsError;
        private set => SetProperty(ref _transientMessageIsError, value);
    }

    /// <summary>
    ///     A note shown above the panel: about dropped items that were several
    ///     or unusable, or about a run that is already in flight.
    /// </summary>
    public string? Notice
    {
        get => _notice;
        private set => SetProperty(ref _notice, value);
    }

    // ── Commands and navigation state ────────────────────────────────────

    /// <summary>The path the last run read, for "inspect this file again".</summary>
    public string? LastPath => _lastPath;

    public RelayCommand InspectCommand { get; }

    public RelayCommand StopCommand { get; }

    public RelayCommand BrowseCommand { get; }

    public RelayCommand InspectAgainCommand { get; }

    /// <summary>
    ///     Downloads the item from its cloud provider and inspects the real bytes.
    ///     Offered only when the report says it is online-only, and never run
    ///     silently: the button is the consent for the download.
    /// </summary>
    public RelayCommand DownloadAndInspectCommand { get; }

    public RelayCommand CopyReportCommand { get; }

    public RelayCommand CopyHashCommand { get; }

    public RelayCommand CopyPathCommand { get; }

    public RelayCommand<FieldViewModel?> CopyFieldCommand { get; }

    public AsyncRelayCommand ShowInFolderCommand { get; }

    /// <summary>
    ///     Clears <see cref="Notice"/>. The notice is otherwise cleared when the
    ///     next run starts.
    /// </summary>
    public RelayCommand DismissNoticeCommand { get; }

    /// <summary>
    ///     Starts the run a launcher asked for. Returns without doing anything
    ///     when no path was given.
    /// </summary>
    public Task InitializeAsync(StartupOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var path = options.Path;
        // A launcher's path is parsed with exact set, as a dropped path is. Typed text goes
        // through with exact cleared.
        return path is null ? Task.CompletedTask : InspectTextAsync(path, exact: true);
    }

    /// <summary>Inspects whatever is in the path box. The Inspect button and Enter.</summary>
    public Task InspectTypedPathAsync() => InspectTextAsync(PathText);

    /// <summary>
    ///     Inspects what was dropped on the window.
    ///     <para>
    ///         One item is inspected outright. When several are dropped, the first
    ///         is inspected and a notice says so.
    ///     </para>
    /// </summary>
    public Task InspectDroppedAsync(IReadOnlyList<string>? paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Blank and whitespace-only entries are dropped with their order kept, so the first
        // non-blank item is the one inspected. Example: three items, one of them blank, give a
        // count of 2. An empty result starts no run and leaves the current panel as it was.
        var usable = paths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (usable.Count == 0)
        {
            Notice = "Nothing that was dropped is a file on disk. " +
                     "Items inside a ZIP folder or a phone, for example, must be copied to a folder first.";
            return Task.CompletedTask;
        }

        // The count and the revealed file name of usable[0] go into the text. A single usable item
        // sets the notice to null. It is set after the run starts, whose reset clears the notice;
        // a drop while another run is in flight keeps that run's "already inspecting" notice.
        var notice = usable.Count > 1
            ? string.Create(CultureInfo.CurrentCulture,
                $"{usable.Count} items were dropped. FileScope inspects one file at a time, so it is showing the first: {DisplayText.Reveal(Path.GetFileName(usable[0]), 4096, false)}.")
            : null;
        var busy = IsInspecting;
        var inspection = InspectTextAsync(usable[0], exact: true);
        if (!busy)
        {
            Notice = notice;
        }

        return inspection;
    }

    /// <summary>Inspects text as typed into the path box.</summary>
    public Task InspectTextAsync(string? text) => InspectTextAsync(text, exact: false);

    private Task InspectTextAsync(string? text, bool exact)
    {
        // exact is true for launcher and dropped paths and false for box text. A failed parse
        // starts no run and changes no panel.
        var parsed = PathInput.Parse(text, exact);
        if (!parsed.IsValid)
        {
            // The failure message replaces the reveal caption until the text is
            // edited again. The box keeps the text, so the user sees exactly what
            // was wrong and can fix it there.
            PathText = text ?? string.Empty;
            PathError = null; // Through a change, so the view hears the new slot text.
            PathError = parsed.Error;
            return Task.CompletedTask;
        }

        // On success the box is left untouched. The parsed path, not the raw text, is inspected,
        // with cloud downloads not allowed.
        return InspectPathAsync(parsed.Path!, false);
    }

    /// <summary>Inspects an already-separated path, without touching the path box.</summary>
    /// <param name="path">The exact path to read.</param>
    /// <param name="allowCloudDownload">
    ///     Whether this run may download an online-only item first. The download
    ///     button passes <see langword="true"/> because it exists to be said yes
    ///     to; inspecting again repeats the last run's choice.
    /// </param>
    public async Task InspectPathAsync(string path, bool allowCloudDownload)
    {
        // Drops, the picker, the again command and the launcher can all call in while a run is
        // live. This check, not only the command predicates, keeps it to one run at a time.
        if (IsInspecting)
        {
            // One run at a time: it must finish or be stopped first.
            Notice = "Already inspecting a file. It must finish or be stopped first.";
            return;
        }

        // A fresh run: clear the previous one's surfaces and confirmation.
        _messageTimer?.Dispose();
        _messageTimer = null;
        TransientMessage = null;
        Notice = null;
        Report = null;
        Failure = null;
        Announcement = null;

        // unchecked lets the counter wrap from int.MaxValue to int.MinValue instead of throwing.
        // Any run still held is cancelled before being replaced, so its progress and result fail
        // the reference checks.
        var run = new InspectionRun(unchecked(++_generation));
        _run?.Cancel();
        _run = run;

        // The panel's name is cut from the path as given, by plain separator search, without any
        // parsing.
        var name = FileNameOf(path);
        InspectingName = name;
        ProgressText = string.Empty;
        ProgressValue = 0;
        IsProgressIndeterminate = true;
        Steps = WaitingSteps();
        // State is set last, so the Inspecting panel appears with its progress already reset. Its
        // setter enables Stop and disables Inspect.
        State = ViewState.Inspecting;

        var request = new FileInspectionRequest(path) { AllowCloudDownload = allowCloudDownload };
        FileInspectionResult result;
        try
        {
            // Progress marshals back to the context this method runs on; a report
            // that lands after a Stop is ignored because the run is no longer current.
            var progress = new Progress<InspectionProgress>(report =>
            {
                if (ReferenceEquals(_run, run))
                {
                    ApplyProgress(report);
                }
            });

            // Failures come back in the result; an exception is a bug, and the
            // App-level dispatcher handlers are the backstop for those.
            result = await Task.Run(() => _inspector.InspectAsync(request, progress, run.Token))
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (run.Token.IsCancellationRequested)
        {
            // The filter takes only cancellations of this run's own token, so any other
            // OperationCanceledException propagates. The stopped panel is shown only if the run is
            // still current; when Stop or a newer run cancelled it, that caller has already set
            // the screen.
            if (Complete(run))
            {
                ShowStopped();
            }
            return;
        }
        finally
        {
            // Runs on every exit, including propagating exceptions. After it, Cancel on this run
            // no longer cancels, because Cancel on a disposed source throws
            // ObjectDisposedException.
            run.Dispose();
        }
        // Complete also clears _run on success, so a later Stop finds nothing to cancel.
        var superseded = !Complete(run);

        // A Stop (or a newer run) won: its result is discarded with the run.
        if (superseded)
        {
            return;
        }

        // Only now is there a result to point a copy button or "inspect again" at.
        _lastPath = result.Metadata.FullPath;
        _lastAllowedDownload = allowCloudDownload;
        ShowResult(result);
    }

    /// <summary>
    ///     Stops the run. The step that was running is marked stopped, and the
    ///     steps that never started are marked "not reached" rather than guessed.
    /// </summary>
    public void Stop()
    {
        // Only the current run can be stopped. With none, the screen is left alone.
        var run = _run;
        if (run is null)
        {
            return;
        }
        // Cleared before cancelling, so the run's own catch and completion see it superseded and
        // leave this stopped panel in place.
        _run = null;
        run.Cancel();
        ShowStopped();
    }

    /// <summary>
    ///     Shows the stopped panel: for Stop, and for a current run that ends on
    ///     its own token's cancellation.
    /// </summary>
    private void ShowStopped()
    {
        // Rows are changed in place, and Done rows are kept. Example: stopped during hashing, rows
        // 0 and 1 stay Done, row 2 becomes Stopped, and rows 3 and 4 become Stopped with the text
        // Not reached.
        foreach (var step in Steps)
        {
            if (step.State == StepState.Running)
            {
                step.State = StepState.Stopped;
                step.StateText = "Stopped";
            }
            else if (step.State == StepState.Waiting)
            {
                step.State = StepState.Stopped;
                step.StateText = "Not reached";
            }
        }

        // Back to the same resting state a finished report uses: no indeterminate
        // spinner standing in front of the list it is no longer a part of.
        ProgressText = string.Empty;
        IsProgressIndeterminate = false;
        ProgressValue = 0;

        // Setting State also re-queries the commands, which re-enables Inspect and disables Stop.
        State = ViewState.Stopped;
        Announce("Inspection stopped. Nothing was changed.");
    }

    /// <summary>
    ///     The step row a pipeline stage belongs to, or <c>-1</c> for a stage
    ///     that has none.
    /// </summary>
    internal static int StepIndexOf(InspectionStage stage) => stage switch
    {
        InspectionStage.Opening or InspectionStage.ReadingMetadata => 0, // File
        InspectionStage.IdentifyingType => 1,                            // Content
        InspectionStage.Hashing => 2,                                    // Fingerprint
        InspectionStage.VerifyingSignature => 3,                         // Signature
        InspectionStage.ReadingMarkOfTheWeb => 4,                        // Origin
        _ => -1,
    };

    private void ApplyProgress(InspectionProgress report)
    {
        // Example: a Hashing report gives index 2. Rows 0 and 1 become Done if they were not, row
        // 2 becomes Running only if it was still Waiting, and rows 3 and 4 are untouched. Rows are
        // never moved back, so a report for an earlier stage cannot undo a Done row. A stage
        // mapped to -1 changes no row but still updates the text and the bar.
        var index = StepIndexOf(report.Stage);
        if (index >= 0)
        {
            for (var i = 0; i < Steps.Count; i++)
            {
                var step = Steps[i];
                if (i < index && step.State != StepState.Done)
                {
                    step.State = StepState.Done;
                    step.StateText = "Done";
                }
                else if (i == index && step.State == StepState.Waiting)
                {
                    step.State = StepState.Running;
                    step.StateText = "In progress";
                }
            }
        }

        // Falls back to the words the file when no name is set.
        ProgressText = ProgressTextOf(report, InspectingName ?? "the file", ValueFormat.Current(_time));
        // A report without a fraction switches the bar to indeterminate but leaves ProgressValue
        // at its last value.
        if (report.Fraction is { } fraction)
        {
            IsProgressIndeterminate = false;
            ProgressValue = fraction;
        }
        else
        {
            IsProgressIndeterminate = true;
        }
    }

    /// <summary>The one-line description of what a run is doing right now.</summary>
    internal static string ProgressTextOf(InspectionProgress report, string name, ValueFormat format) =>
        report.Stage switch
        {
            InspectionStage.Opening => "Opening " + name + "…",
            InspectionStage.ReadingMetadata => "Reading size, dates and attributes…",
            InspectionStage.IdentifyingType => "Identifying the content from its first bytes…",
            InspectionStage.Hashing when report.TotalBytes is { } total && report.Fraction is { } fraction
                => string.Create(format.Culture,
                    $"Calculating SHA-256 · {format.ShortSize(report.BytesProcessed)} of {format.ShortSize(total)} ({fraction:P0})"),
            InspectionStage.Hashing => "Calculating SHA-256…",
            InspectionStage.VerifyingSignature => "Verifying the signature offline…",
            InspectionStage.ReadingMarkOfTheWeb => "Reading the Mark-of-the-Web…",
            _ => "Inspecting…",
        };

    /// <summary>
    ///     Whether a finishing run may still show itself: only if it is still the
    ///     current run, that is, Stop or another run has not already replaced it.
    /// </summary>
    private bool Complete(InspectionRun run)
    {
        // Only the exact run object held in _run counts. On a match _run is cleared, so a second
        // Complete or a later Stop for the same run does nothing.
        if (!ReferenceEquals(_run, run))
        {
            return false;
        }
        _run = null;
        return true;
    }

    private void ShowResult(FileInspectionResult result)
    {
        // Puts the bar in the same resting state Stop uses before either panel is chosen.
        ProgressText = string.Empty;
        IsProgressIndeterminate = false;
        ProgressValue = 0;

        if (result.Status is InspectionStatus.Completed or InspectionStatus.OnlineOnly)
        {
            // A run that read the file is a report, and so is an online-only file:
            // its report shows what Windows records about it and offers to
            // download and inspect it.
            var report = ReportViewModel.Create(result, ValueFormat.Current(_time));
            // Report is set before State, so the commands re-queried by the State change already
            // see it. Steps is swapped for the report's own rows, replacing the live progress
            // rows.
            Report = report;
            Steps = report.Steps;
            State = ViewState.Report;
            Announce(report.Announcement);
            return;
        }

        // Every other status becomes a failure panel.
        ShowFailure(FailureViewModel.FromResult(result, ValueFormat.Current(_time)));
    }

    private void ShowFailure(FailureViewModel failure)
    {
        ProgressText = string.Empty;
        IsProgressIndeterminate = false;
        // The step rows stay as the last progress left them.
        Failure = failure;
        State = ViewState.Failure;
        Announce(failure.Announcement);
    }

    private Task BrowseAsync()
    {
        // The picker is asked from the folder the file is already in, when there is
        // one, so correcting the last answer is one click rather than a hunt.
        string? start = null;
        // The picker starts in the folder part of the last path. A root path gives null, and an
        // ArgumentException also falls back to no start folder.
        var last = _lastPath;
        if (last is not null)
        {
            try
            {
                start = Path.GetDirectoryName(last);
            }
            catch (ArgumentException)
            {
                start = null;
            }
        }

        var picked = _picker.PickFile(start);
        // Cancel is not an error state: the window is left exactly as it was,
        // including the result it was showing.
        return picked is null ? Task.CompletedTask : InspectPathAsync(picked, false);
    }

    private Task InspectAgainAsync()
    {
        var last = _lastPath;
        // Repeats the last run's cloud-download choice. With no last path, nothing happens.
        return last is null ? Task.CompletedTask : InspectPathAsync(last, _lastAllowedDownload);
    }

    /// <summary>
    ///     Re-inspects the last file, this time with cloud downloads allowed.
    /// </summary>
    private Task DownloadAndInspectAsync()
    {
        var last = _lastPath;
        // Always allows the download, whatever the last run chose. The command's predicate offers
        // it only for an online-only report with no run in flight.
        return last is null ? Task.CompletedTask : InspectPathAsync(last, allowCloudDownload: true);
    }

    private void CopyReport()
    {
        var report = Report;
        if (report is not null)
        {
            Copy(report.PlainText, "Copied the report.");
        }
    }

    private void CopyHash()
    {
        if (Report?.Sha256 is { } sha)
        {
            Copy(sha, "Copied the SHA-256.");
        }
    }

    private void CopyPath()
    {
        if (Report?.FullPath is { } full)
        {
            Copy(full, "Copied the full path.");
        }
    }

    /// <summary>Copies one row. The row's own message, when it has one, is the confirmation.</summary>
    private void CopyField(FieldViewModel? field)
    {
        // A row without CopyText copies nothing and shows no message.
        if (field!.CopyText is { } text)
        {
            Copy(text, field.CopiedMessage ?? "Copied " + field.Label + ".");
        }
    }

    private void Copy(string text, string confirmation)
    {
        // When TrySetText fails, the error message is shown in place of the confirmation. The copy
        // is not retried.
        if (_clipboard.TrySetText(text))
        {
            ShowTransientMessage(confirmation, error: false);
            return;
        }

        ShowTransientMessage("Could not copy: another program is using the clipboard. Try again.", error: true);
    }

    private async Task ShowInFolderAsync()
    {
        // Report is read when the command runs. With no report or no path, nothing is shown.
        if (Report?.FullPath is not { } path)
        {
            return;
        }

        // ConfigureAwait(true) keeps the error message write on the original context.
        if (!await _shell.ShowInFolderAsync(path).ConfigureAwait(true))
        {
            ShowTransientMessage("Could not open the folder. The file may have been moved or deleted.", error: true);
        }
    }

    private void ShowTransientMessage(string message, bool error)
    {
        // Only the newest message's timer survives, so an older timer cannot clear a newer message
        // early.
        _messageTimer?.Dispose();
        TransientMessageIsError = error;
        // Cleared first so repeating the same confirmation is still a change the
        // view hears.
        TransientMessage = null;
        TransientMessage = message;
        // Fires once: the due time is TransientMessageDuration, and Timeout.InfiniteTimeSpan as
        // the period disables repeats. The callback can run on a timer thread, so it goes through
        // OnUiThread. It clears the message only if it still holds this exact text, leaving a
        // newer message alone.
        _messageTimer = _time.CreateTimer(
            _ => OnUiThread(() =>
            {
                if (TransientMessage == message)
                {
                    TransientMessage = null;
                }
            }),
            state: null,
            TransientMessageDuration,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    ///     Sets <see cref="Announcement"/> to fresh text so a repeated identical
    ///     result is still a change the screen reader announces.
    /// </summary>
    private void Announce(string text)
    {
        Announcement = null;
        Announcement = text;
    }

    /// <summary>
    /// Called from the State and Report setters, which is why _lastPath has to change before them.
    /// </summary>
    private void RefreshCommands()
    {
        InspectCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        InspectAgainCommand.NotifyCanExecuteChanged();
        DownloadAndInspectCommand.NotifyCanExecuteChanged();
        CopyReportCommand.NotifyCanExecuteChanged();
        CopyHashCommand.NotifyCanExecuteChanged();
        CopyPathCommand.NotifyCanExecuteChanged();
        ShowInFolderCommand.NotifyCanExecuteChanged();
    }

    private void OnUiThread(Action action)
    {
        // Runs inline when no context was captured or the caller is already on it. Otherwise it
        // queues the action with Post, which does not wait for it to run.
        if (_context is null || SynchronizationContext.Current == _context)
        {
            action();
        }
        else
        {
            _context.Post(_ => action(), null);
        }
    }

    /// <summary>
    /// Builds a new array of new rows on each call. Stop and ApplyProgress change rows in place,
    /// and a fresh run must not inherit those changes.
    /// </summary>
    private static StepViewModel[] WaitingSteps() =>
    [
        new(StepKey.File, StepState.Waiting, "Waiting", Tone.Neutral),
        new(StepKey.Content, StepState.Waiting, "Waiting", Tone.Neutral),
        new(StepKey.Fingerprint, StepState.Waiting, "Waiting", Tone.Neutral),
        new(StepKey.Signature, StepState.Waiting, "Waiting", Tone.Neutral),
        new(StepKey.Origin, StepState.Waiting, "Waiting", Tone.Neutral),
    ];

    private static string FileNameOf(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        var index = trimmed.LastIndexOfAny(['\\', '/']);
        var name = index < 0 ? trimmed : trimmed[(index + 1)..];
        return name.Length > 0 ? name : path;
    }

    /// <summary>Fires an async command body over the command API, whose delegates are void-returning.</summary>
    private static async void Fire(Task work) => await work.ConfigureAwait(true);

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Cancels any live run and forgets it, so its result fails Complete and is never shown.
        _run?.Cancel();
        _run = null;
        _messageTimer?.Dispose();
    }

    /// <summary>One run's stop token, with a generation so a stale result can be told apart.</summary>
    private sealed class InspectionRun : IDisposable
    {
        /// <summary>
        /// Created once per run and never reused.
        /// </summary>
        private readonly CancellationTokenSource _cancellation;
        private bool _disposed;

        public InspectionRun(int generation)
        {
            _cancellation = new CancellationTokenSource();
            Generation = generation;
        }

        public int Generation { get; }

        public CancellationToken Token => _cancellation.Token;

        /// <summary>
        /// Cancels the token unless the run is already disposed. Repeated calls cancel nothing new.
        /// </summary>
        public void Cancel()
        {
            if (!_disposed)
            {
                _cancellation.Cancel();
            }
        }

        public void Dispose()
        {
            // The flag is set before the source is disposed, so any later Cancel skips the source's Cancel.
            _disposed = true;
            _cancellation.Dispose();
        }
    }
}
