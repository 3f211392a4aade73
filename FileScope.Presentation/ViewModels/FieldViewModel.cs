namespace FileScope.Presentation.ViewModels;

/// <summary>One labelled value within a step.</summary>
/// <param name="Label">Field name, for example Size.</param>
/// <param name="Value">Displayed value.</param>
public sealed record FieldViewModel(string Label, string Value)
{
    /// <summary>How the value is presented.</summary>
    public FieldKind Kind { get; init; } = FieldKind.Text;

    /// <summary>Optional note shown with the value.</summary>
    public string? Note { get; init; }

    /// <summary>Raw value needed for copy and validation. Null means hidden or not useful.</summary>
    public string? CopyText { get; init; }

    /// <summary>Accessible verb for the copy action.</summary>
    public string? CopyLabel { get; init; }

    /// <summary>Announcement spoken after the value has been copied.</summary>
    public string? CopiedMessage { get; init; }

    /// <summary>True when the note carries meaning.</summary>
    public bool HasNote => !string.IsNullOrEmpty(Note);

    /// <summary>True when this field has a copyable raw value.</summary>
    public bool CanCopy => CopyText is not null;

    /// <summary>True for plain text values.</summary>
    public bool IsText => Kind == FieldKind.Text;

    /// <summary>True when the raw value must not be reformatted.</summary>
    public bool IsMonospaced => Kind is FieldKind.Mono or FieldKind.Hash or FieldKind.Path or FieldKind.Url or FieldKind.Block;

    /// <summary>True when the value is a SHA-256 digest.</summary>
    public bool IsHash => Kind == FieldKind.Hash;

    /// <summary>Full accessible group text for field and value.</summary>
    public string AccessibleText => HasNote ? $"{Label}: {Value}. {Note}" : $"{Label}: {Value}";
}
