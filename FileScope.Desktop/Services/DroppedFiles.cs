/*
 * Reads what a drop or the clipboard carries. Files on disk come as the FileDrop list of paths;
 * items that are not files on disk, such as those in a ZIP folder, on a phone or in an e-mail,
 * come only as a file group descriptor, whose contents would have to be copied out first. A data
 * object from another program can fail on any query, and such a failure counts as carrying
 * nothing.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace FileScope.Desktop.Services;

internal static class DroppedFiles
{
    /// <summary>The clipboard format that names virtual items, in its Unicode and ANSI forms.</summary>
    private const string FileGroupDescriptor = "FileGroupDescriptorW";
    private const string FileGroupDescriptorAnsi = "FileGroupDescriptor";

    /// <summary>What the data would give if dropped, without reading the paths.</summary>
    public static DropKind Peek(IDataObject data)
    {
        try
        {
            if (data.GetDataPresent(DataFormats.FileDrop)) return DropKind.Files;
            if (data.GetDataPresent(FileGroupDescriptor) || data.GetDataPresent(FileGroupDescriptorAnsi))
                return DropKind.VirtualItems;
        }
        catch (ExternalException)
        {
            // The source program failed the query.
        }

        return DropKind.None;
    }

    /// <summary>
    /// The dropped paths in their order; an empty list when only virtual items came; null when
    /// there is nothing to inspect.
    /// </summary>
    public static IReadOnlyList<string>? Read(IDataObject? data)
    {
        if (data is null) return null;

        try
        {
            if (data.GetDataPresent(DataFormats.FileDrop))
                return data.GetData(DataFormats.FileDrop) as string[];
        }
        catch (ExternalException)
        {
            return null;
        }

        return Peek(data) == DropKind.VirtualItems ? [] : null;
    }
}
