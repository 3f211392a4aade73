/*
 * Lists the outcomes of comparing the file's extension with its detected type, as held in
 * FileTypeResult.ExtensionCheck.
 */
namespace FileScope.Contracts;

public enum ExtensionCheckStatus
{
    Consistent,
    Mismatch,
    NoExtension,
    NotAssessed
}
