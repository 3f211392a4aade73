namespace FileScope.Presentation.ViewModels;

/// <summary>One finding of the report, with its severity.</summary>
public sealed record FindingViewModel(string Code, string Title, string Explanation, Tone Tone, string SeverityText)
{
    /// <summary>Full finding group text.</summary>
    public string AccessibleText => $"{SeverityText}: {Title}. {Explanation}";
}
