/*
 * The wintrust functions and constants the Authenticode verifier calls: WinVerifyTrust with the
 * generic verify action, the helpers that read the signer and its certificate out of the state it
 * leaves, and the catalog administrator calls that hash a file, find the catalogs that list the
 * hash and read each catalog's path. The imports after which the verifier reads the last error set
 * it, so an unsigned file is told from one that could not be verified.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FileScope.Windows.Interop;

/// <summary>
/// The wintrust.dll functions that FileScope.Windows calls, as the Win32 documentation declares them.
/// </summary>
internal static partial class WinTrust
{
    private const string Library = "wintrust.dll";

    /// <summary>WTD_CHOICE_FILE: the union of <see cref="WinTrustData"/> points to a <see cref="WinTrustFileInfo"/>.</summary>
    internal const uint WinTrustFileInfoChoice = 1;

    /// <summary>WTD_CHOICE_CATALOG: the union of <see cref="WinTrustData"/> points to a <see cref="WinTrustCatalogInfo"/>.</summary>
    internal const uint WinTrustCatalogChoice = 2;

    /// <summary>WTD_UI_NONE: WinVerifyTrust shows no user interface.</summary>
    internal const uint TrustUiNoUi = 2;

    /// <summary>WTD_REVOKE_NONE: no revocation check of the certificates.</summary>
    internal const uint RevocationNoCheck = 0;

    /// <summary>WTD_STATEACTION_VERIFY: verify and keep the provider state in StateData.</summary>
    internal const uint StateActionVerify = 1;

    /// <summary>WTD_STATEACTION_CLOSE: release the state that a verify left in StateData.</summary>
    internal const uint StateActionClose = 2;

    /// <summary>INVALID_HANDLE_VALUE as the window handle: there is no interactive user.</summary>
    internal const nint InvalidHandleValue = -1;

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2: the Authenticode policy provider.</summary>
    internal static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>WinVerifyTrust: 0 when the subject is trusted, otherwise the failure's HRESULT.</summary>
    [LibraryImport(Library, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial int WinVerifyTrust(nint window, in Guid action, ref WinTrustData data);

    /// <summary>WTHelperProvDataFromStateData: the CRYPT_PROVIDER_DATA behind a verify's StateData.</summary>
    [LibraryImport(Library)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial nint WTHelperProvDataFromStateData(nint stateData);

    /// <summary>WTHelperGetProvSignerFromChain: a signer, or one of its counter signers, as a CRYPT_PROVIDER_SGNR.</summary>
    [LibraryImport(Library)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial nint WTHelperGetProvSignerFromChain(nint providerData, uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    /// <summary>WTHelperGetProvCertFromChain: one certificate of a signer's chain as a CRYPT_PROVIDER_CERT.</summary>
    [LibraryImport(Library)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial nint WTHelperGetProvCertFromChain(nint signer, uint certificateIndex);

    /// <summary>CryptCATAdminAcquireContext2: a catalog administrator context for a hash algorithm (null: the default).</summary>
    [LibraryImport(Library, SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CryptCATAdminAcquireContext2(out nint catalogAdmin, nint subsystem,
        string? hashAlgorithm, nint strongHashPolicy, uint flags);

    /// <summary>
    /// CryptCATAdminCalcHashFromFileHandle2: the file's hash under the context's algorithm; with a
    /// null buffer only its size, failing with ERROR_INSUFFICIENT_BUFFER.
    /// </summary>
    [LibraryImport(Library, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CryptCATAdminCalcHashFromFileHandle2(nint catalogAdmin, SafeFileHandle file,
        ref uint hashLength, [Out] byte[]? hash, uint flags);

    /// <summary>
    /// CryptCATAdminEnumCatalogFromHash: the next catalog that lists the hash after the one in
    /// <paramref name="previousCatalog"/>, which it releases, or zero when there is none.
    /// </summary>
    [LibraryImport(Library, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial nint CryptCATAdminEnumCatalogFromHash(nint catalogAdmin, byte[] hash, uint hashLength,
        uint flags, ref nint previousCatalog);

    /// <summary>CryptCATCatalogInfoFromContext: the catalog file's path for an enumerated catalog.</summary>
    [LibraryImport(Library, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CryptCATCatalogInfoFromContext(nint catalog, ref CatalogInfo info, uint flags);

    /// <summary>CryptCATAdminReleaseCatalogContext: releases an enumerated catalog.</summary>
    [LibraryImport(Library)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CryptCATAdminReleaseCatalogContext(nint catalogAdmin, nint catalog, uint flags);

    /// <summary>CryptCATAdminReleaseContext: releases a catalog administrator context.</summary>
    [LibraryImport(Library)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CryptCATAdminReleaseContext(nint catalogAdmin, uint flags);
}
