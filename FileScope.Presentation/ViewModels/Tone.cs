namespace FileScope.Presentation.ViewModels;

/// <summary>
/// How much a badge, stamp, banner or finding asks for attention, from none to the most; the view
/// picks its colours, and the words beside it always carry the meaning.
/// </summary>
public enum Tone
{
    Neutral,
    Info,
    Success,
    Warning,
    Danger
}
