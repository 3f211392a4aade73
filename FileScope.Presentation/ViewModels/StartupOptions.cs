namespace FileScope.Presentation.ViewModels;

/// <summary>What the window was started with on its command line.</summary>
public sealed record StartupOptions
{
    /// <summary>Started without options: no file is inspected at start.</summary>
    public static StartupOptions Default { get; } = new();

    /// <summary>The file to inspect at start, exactly as given, or null for none.</summary>
    public string? Path { get; init; }
}
