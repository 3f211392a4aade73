/*
 * Lists the outcomes of content identification, including empty files and an unavailable check.
 */
namespace FileScope.Contracts;

public enum FileTypeStatus
{
    Identified,
    Ambiguous,
    Unrecognized,
    Empty,
    Unavailable
}
