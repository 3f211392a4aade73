/*
 * The shell32 functions Show in folder calls: turning a path into an item list, opening Explorer
 * on that item's folder with the item selected, and freeing the list. Each is imported by the
 * source generator from System32 only, with UTF-16 strings.
 */
using System.Runtime.InteropServices;

namespace FileScope.Desktop.Interop;

/// <summary>The shell32.dll functions the desktop calls, as the Win32 documentation declares them.</summary>
internal static partial class Shell32
{
    private const string Library = "shell32.dll";

    /// <summary>ILCreateFromPathW: the absolute item list of a path, or zero when it cannot be made.</summary>
    [LibraryImport(Library, EntryPoint = "ILCreateFromPathW", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial nint ILCreateFromPath(string path);

    /// <summary>SHOpenFolderAndSelectItems: an HRESULT, negative on failure.</summary>
    [LibraryImport(Library)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial int SHOpenFolderAndSelectItems(nint folder, uint count, nint items, uint flags);

    /// <summary>ILFree: frees an item list that ILCreateFromPath made.</summary>
    [LibraryImport(Library)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial void ILFree(nint list);
}
