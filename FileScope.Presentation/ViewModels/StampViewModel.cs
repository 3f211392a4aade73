namespace FileScope.Presentation.ViewModels;

/// <summary>One timestamp shown beside the report headline.</summary>
public sealed record StampViewModel(string Label, string Value, Tone Tone)
{
    /// <summary>Full label-value text.</summary>
    public string AccessibleText => Label + ": " + Value;
}
