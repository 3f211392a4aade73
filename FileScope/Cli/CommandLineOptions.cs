namespace FileScope.Cli;

/// <summary>The command line, parsed.</summary>
internal sealed record CommandLineOptions
{
    /// <summary>The path to inspect, or <c>null</c> when none was given.</summary>
    public string? Path { get; init; }

    /// <summary>Write the result as JSON (schema version 1) instead of human-readable text.</summary>
    public bool Json { get; init; }

    /// <summary>Compute the SHA-256 hash. It reads the whole file.</summary>
    public bool ComputeSha256 { get; init; } = true;

    /// <summary>Verify the Authenticode signature.</summary>
    public bool VerifySignature { get; init; } = true;

    /// <summary>Read the Mark-of-the-Web.</summary>
    public bool ReadMarkOfTheWeb { get; init; } = true;

    /// <summary>
    /// Read cloud-only files even though the read would make a cloud provider download their content. Off by default.
    /// </summary>
    public bool AllowCloudDownload { get; init; }

    /// <summary>Show usage.</summary>
    public bool ShowHelp { get; init; }

    /// <summary>Show the version.</summary>
    public bool ShowVersion { get; init; }
}
