/*
 * Exposes the contract version as a constant, so other assemblies compile its value in.
 */
namespace FileScope.Contracts;

public static class FileScopeContract
{
    public const int Version = 1;
}
