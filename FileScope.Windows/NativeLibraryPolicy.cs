using FileScope.Windows.Interop;

namespace FileScope.Windows;

/// <summary>
/// Process-level hardening of dynamic-library resolution.
/// </summary>
public static class NativeLibraryPolicy
{
    /// <summary>LOAD_LIBRARY_SEARCH_SYSTEM32.</summary>
    private const uint LoadLibrarySearchSystem32 = 0x00000800;

    /// <summary>
    /// Restricts dynamic loading of libraries to the system library directory
    /// (<c>System32</c>) for the life of the process.
    /// </summary>
    /// <remarks>
    /// Prevents DLL planting attacks: a malicious DLL placed in, or referenced from, the
    /// application's or current working directory is no longer resolved ahead of the system
    /// library. Call once at process start before any libraries are loaded, and before
    /// resolving any native function pointer. Returns whether the policy was applied.
    /// </remarks>
    public static bool RestrictToSystem32() => Kernel32.SetDefaultDllDirectories(
        LoadLibrarySearchSystem32);
}
