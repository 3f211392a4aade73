namespace FileScope.Presentation.ViewModels;

/// <summary>
/// Where a step stands: waiting for its stage, running, done, done with a limited answer, without
/// an answer, or stopped before it finished.
/// </summary>
public enum StepState
{
    Waiting,
    Running,
    Done,
    Limited,
    Unavailable,
    Stopped
}
