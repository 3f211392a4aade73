/*
 * Lists where a signature was found: embedded in the file or in a separate catalog, whose path
 * SignatureResult.CatalogPath holds.
 */
namespace FileScope.Contracts;

public enum SignatureSource
{
    Embedded,
    Catalog
}
