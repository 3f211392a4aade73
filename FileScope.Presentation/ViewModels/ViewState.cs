namespace FileScope.Presentation.ViewModels;

/// <summary>
/// Which panel the window shows: the empty start screen until the first run, then a run in
/// flight, its report, its failure, or the stopped run.
/// </summary>
public enum ViewState
{
    Empty,
    Inspecting,
    Report,
    Failure,
    Stopped
}
