/*
 * Stand-in for FileScope.Windows' WindowsFileInspector off Windows: Core's real
 * FileInspector over the portable file source beside it.
 */
using FileScope.Contracts;
using FileScope.Core.Inspection;

namespace FileScope.Windows;

/// <summary>Composition root: a <see cref="FileInspector"/> over <see cref="PortableFileSource"/>.</summary>
public static class WindowsFileInspector
{
    public static IFileInspector Create(TimeProvider? timeProvider = null)
        => new FileInspector(new PortableFileSource(), timeProvider);
}
