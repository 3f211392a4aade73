/*
 * Assembles the public inspector: Core's FileInspector over a new WindowsFileSource, with the
 * optional TimeProvider passed to it as given.
 */
using FileScope.Contracts;
using FileScope.Core.Inspection;

namespace FileScope.Windows;

/// <summary>
/// Composition root for the real Windows stack: a <see cref="FileInspector"/> over the native file source.
/// Opening files lies in the Windows adapter, so only this assembly names both types.
/// </summary>
public static class WindowsFileInspector
{
    public static IFileInspector Create(TimeProvider? timeProvider = null)
        => new FileInspector(new WindowsFileSource(), timeProvider);
}
