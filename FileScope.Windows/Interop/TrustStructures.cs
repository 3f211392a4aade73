/*
 * The structures the Authenticode verifier passes to WinVerifyTrust and the catalog calls, and the
 * provider structures it reads back, laid out field for field as the Win32 documentation declares
 * them: pointers and handles as nint, DWORD and BOOL values as uint and int, FILETIME as its two
 * halves.
 */
using System.Runtime.InteropServices;

namespace FileScope.Windows.Interop;

/// <summary>WINTRUST_DATA: what WinVerifyTrust verifies, how, and the state it leaves behind.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WinTrustData
{
    public uint StructSize;
    public nint PolicyCallbackData;
    public nint SipClientData;
    public uint UiChoice;
    public uint RevocationChecks;
    public uint UnionChoice;
    public nint UnionData;
    public uint StateAction;
    public nint StateData;
    public nint UrlReference;
    public uint ProviderFlags;
    public uint UiContext;
    public nint SignatureSettings;
}

/// <summary>WINTRUST_FILE_INFO: a file given by path and, optionally, by an open handle.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WinTrustFileInfo
{
    public uint StructSize;
    public nint FilePath;
    public nint FileHandle;
    public nint KnownSubject;
}

/// <summary>WINTRUST_CATALOG_INFO: a file as a member of one catalog, found by its hash.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WinTrustCatalogInfo
{
    public uint StructSize;
    public uint CatalogVersion;
    public nint CatalogFilePath;
    public nint MemberTag;
    public nint MemberFilePath;
    public nint MemberFile;
    public nint CalculatedFileHash;
    public uint CalculatedFileHashSize;
    public nint CatalogContext;
    public nint CatalogAdmin;
}

/// <summary>CATALOG_INFO: the path of a catalog file, at most MAX_PATH characters with its null.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal unsafe struct CatalogInfo
{
    private const int MaxPath = 260;

    public uint StructSize;
    public fixed char CatalogFile[MaxPath];

    /// <summary>The catalog file's path, up to its terminating null.</summary>
    public string GetCatalogFilePath()
    {
        var file = MemoryMarshal.CreateReadOnlySpan(ref CatalogFile[0], MaxPath);
        var end = file.IndexOf('\0');
        return new string(end < 0 ? file : file[..end]);
    }
}

/// <summary>CRYPT_PROVIDER_SGNR: a signer or counter signer, with the time it was verified as of.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CryptProviderSigner
{
    public uint StructSize;
    public uint VerifyAsOfLow;
    public uint VerifyAsOfHigh;
    public uint CertificateChainCount;
    public nint CertificateChain;
    public uint SignerType;
    public nint Signer;
    public uint Error;
    public uint CounterSignerCount;
    public nint CounterSigners;
    public nint ChainContext;
}

/// <summary>CRYPT_PROVIDER_CERT: one certificate of a signer's chain, with its CERT_CONTEXT.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CryptProviderCertificate
{
    public uint StructSize;
    public nint Certificate;
    public int Commercial;
    public int TrustedRoot;
    public int SelfSigned;
    public int TestCertificate;
    public uint RevokedReason;
    public uint Confidence;
    public uint Error;
    public nint TrustListContext;
    public int TrustListSignerCertificate;
    public nint CtlContext;
    public uint CtlError;
    public int IsCyclic;
    public nint ChainElement;
}
