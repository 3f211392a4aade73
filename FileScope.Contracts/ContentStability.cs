/*
 * Lists how the file's content behaved while it was read for hashing, from not read through
 * stable, no change detected, or changed.
 */
namespace FileScope.Contracts;

public enum ContentStability
{
    NotRead,
    Stable,
    NoChangeDetected,
    Changed
}
