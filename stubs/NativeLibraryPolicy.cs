/*
 * Stand-in for FileScope.Windows' NativeLibraryPolicy off Windows. There is no Windows
 * library search order here, so there is nothing to restrict.
 */
namespace FileScope.Windows;

/// <summary>Process-level hardening of dynamic-library resolution; nothing to do off Windows.</summary>
public static class NativeLibraryPolicy
{
    /// <summary>Returns whether the policy was applied: never, off Windows.</summary>
    public static bool RestrictToSystem32() => false;
}
