/*
 * Three-value drop classification; None is the zero value, so default(DropKind) is None.
 */
namespace FileScope.Desktop.Services;

internal enum DropKind
{
    None,
    Files,
    VirtualItems
}
