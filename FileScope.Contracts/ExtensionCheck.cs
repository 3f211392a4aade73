/*
 * Immutable record describing an extension check: its status, the file's extension, the expected
 * extensions and an explanation.
 */
using System.Collections.Generic;

namespace FileScope.Contracts;

public sealed record ExtensionCheck
{
    public required ExtensionCheckStatus Status { get; init; }

    public string? Extension { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so readers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> ExpectedExtensions { get; init; } = [];

    public required string Explanation { get; init; }
}
