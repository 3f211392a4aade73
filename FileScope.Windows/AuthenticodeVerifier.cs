/*
 * Decides a file's Authenticode verdict by asking WinVerifyTrust about an embedded signature first
 * and, only when that reports absence or an unsupported format, searching the catalog database by
 * the file's hash and verifying each catalog that lists it. Verify is the single entry point.
 * EmbeddedAbsence routes between the two stores, and Run wraps every WinVerifyTrust call together
 * with its closing call. Classify maps result codes to a status and problem, and ReadSigner pulls
 * the certificate and countersignature time out of provider state before that state is closed. The
 * caller's SafeFileHandle is shared by every step and is reference-counted around each native call
 * that reads through it.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FileScope.Contracts;
using FileScope.Core.Identification;
using FileScope.Windows.Interop;
using Microsoft.Win32.SafeHandles;

namespace FileScope.Windows;

/// <summary>
/// Checks whether a file's Authenticode signature is valid: that the file is unchanged since its
/// publisher signed it and that the signature chains to a certificate present in the computer's
/// root certificate store.
///
/// <para>There are two Authenticode signature stores. A signature embedded in the file is found
/// directly by verifying the file. The other kind lives in one of the *security catalogs* (.cat)
/// managed by the operating system, whose entry contains the file's cryptographic hash. Both are
/// checked, and where the file carries an embedded signature, that signature is the answer.</para>
///
/// <para>"valid" means Windows' own verification succeeded: the signature is intact and matches
/// the certificate, and the certificate is inside its validity period and chains to a trusted
/// root. It does not mean the identification is right - a stolen or malicious certificate still
/// verifies - nor does it mean the certificate belongs to the person or company the file names as
/// its creator; that binding is the publisher's name next to the signature. See
/// <see cref="SignatureResult"/> for the statuses.</para>
/// </summary>
internal static class AuthenticodeVerifier
{
    // winerror.h / WinTrust error codes, as the signed 32-bit values Win32 reports.
    internal const int TrustENoSignature = unchecked((int)0x800B0100);
    /// <summary>
    /// These values are compared directly with WinVerifyTrust results and GetLastPInvokeError
    /// values, so each must keep its negative int form; a plain positive literal would never equal
    /// a returned failure code.
    /// </summary>
    internal const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
    internal const int TrustEProviderUnknown = unchecked((int)0x800B0001);
    internal const int TrustEActionUnknown = unchecked((int)0x800B0002);
    internal const int TrustEBadDigest = unchecked((int)0x80096010);
    internal const int TrustENoSignerCertificate = unchecked((int)0x80096002);
    internal const int TrustECounterSigner = unchecked((int)0x80096003);
    internal const int TrustECertificateSignature = unchecked((int)0x80096004);
    internal const int TrustETimeStamp = unchecked((int)0x80096005);
    internal const int TrustEBasicConstraints = unchecked((int)0x80096019);
    internal const int TrustEFinancialCriteria = unchecked((int)0x8009601E);
    internal const int TrustEFail = unchecked((int)0x800B010B);
    internal const int TrustEExplicitDistrust = unchecked((int)0x800B0111);
    internal const int CertEExpired = unchecked((int)0x800B0101);
    internal const int CertEValidityPeriodNesting = unchecked((int)0x800B0102);
    internal const int CertERole = unchecked((int)0x800B0103);
    internal const int CertECritical = unchecked((int)0x800B0105);
    internal const int CertEPurpose = unchecked((int)0x800B0106);
    internal const int CertEUntrustedRoot = unchecked((int)0x800B0109);
    internal const int CertEChaining = unchecked((int)0x800B010A);
    internal const int CertERevoked = unchecked((int)0x800B010C);
    internal const int CertEUntrustedTestRoot = unchecked((int)0x800B010D);
    internal const int CertERevocationFailure = unchecked((int)0x800B010E);
    internal const int CertEWrongUsage = unchecked((int)0x800B0110);
    internal const int CertEUntrustedCa = unchecked((int)0x800B0112);
    internal const int CryptEFileError = unchecked((int)0x80092003);
    internal const int CryptEBadMessage = unchecked((int)0x8009200D);
    internal const int CryptERevoked = unchecked((int)0x80092010);
    internal const int CryptENoRevocationCheck = unchecked((int)0x80092012);
    internal const int CryptERevocationOffline = unchecked((int)0x80092013);
    internal const int CryptESecuritySettings = unchecked((int)0x80092026);
    internal const int NteBadSignature = unchecked((int)0x80090006);
    internal const int NteBadAlgorithm = unchecked((int)0x80090008);
    // ERROR_BAD_EXE_FORMAT.
    private const int ErrorBadExeFormat = 0x000000C1;
    /// <summary>
    /// This code is not in the 0x800B family or the ASN.1 range that Classify tests, so Classify
    /// lists it explicitly among the damaged-signature results.
    /// </summary>
    internal const int StatusInvalidSignature = unchecked((int)0xC000A000);
    internal const int CryptEHashValue = unchecked((int)0x80091007);

    /// <summary>The most catalogs consulted for one file.</summary>
    private const int MaximumCatalogs = 16;

    /// <summary>
    /// Verifies the Authenticode signature of the file held by <paramref name="file"/>, first as an
    /// embedded signature and failing that as a member of a security catalog.
    /// </summary>
    /// <remarks>
    /// Both are answers to the same question - "does the operating system vouch for these bytes?" -
    /// and a signature in a catalog is as strong as an embedded one: the catalog is itself signed,
    /// and it lists the file's hash. The catalog has to be intact and signed by a root Windows
    /// trusts, or the answer is that the file is not covered.
    /// </remarks>
    internal static SignatureResult Verify(SafeFileHandle file, string path, long length)
    {
        // Checked before any native call, so a zero-length file gets Unsupported without
        // touching WinTrust or the catalog database, and with no Source, Signer or ErrorCode set.
        if (length == 0)
        {
            return new SignatureResult
            {
                Status = SignatureStatus.Unsupported,
                Detail = "An empty file cannot carry a signature.",
            };
        }

        // The embedded attempt always runs first, and its raw result and last error decide the
        // route, not its classified status. For example, a tampered file returning
        // TRUST_E_BAD_DIGEST gives a null absence and is returned as Invalid at once, never
        // reaching the catalogs.
        var embedded = VerifyEmbedded(file, path);
        var embeddedAbsence = EmbeddedAbsence(embedded.Result, embedded.LastError);

        // An embedded signature, or one Windows could not make sense of, is the one that applies.
        if (embeddedAbsence is null)
        {
            return embedded.Signature;
        }

        // Reached only for absence (true) or an unsupported format (false). A null return with
        // catalogError set means the search itself failed, and malformedImage means Windows
        // refused to hash the file's executable headers.
        var catalog = VerifyCatalog(file, path, out var catalogError, out var malformedImage);
        if (catalog is not null)
        {
            // Any catalog verdict beats the embedded absence, including a non-trusted one such as
            // Untrusted from a catalog whose signer expired.
            return catalog;
        }

        // Tested only after the catalog search found nothing, so a catalog-signed file that also
        // declares a table is still reported from its catalog. ErrorCode is always
        // TRUST_E_NOSIGNATURE here, because that is the only result EmbeddedAbsence maps to true.
        if (embeddedAbsence == true && DeclaresCertificateTable(file))
        {
            // No catalog lists the file, and yet it declares an embedded signature block that
            // Windows did not find as a signature: the block is damaged.
            return new SignatureResult
            {
                Status = SignatureStatus.Invalid,
                Problem = SignatureProblem.MalformedSignature,
                ErrorCode = embedded.Result,
                Detail = "The file declares an embedded signature block, but Windows could not read it as "
                       + "a valid signature, so the signature is damaged. " + DescribeResult(embedded.Result),
            };
        }

        // A failed search outranks the absence answers below. The file might still be
        // catalog-signed, so the answer is Unverifiable rather than NotSigned. The malformed-image
        // path never sets catalogError, so it skips this branch.
        if (catalogError is not null)
        {
            return new SignatureResult
            {
                Status = SignatureStatus.Unverifiable,
                Detail = (embeddedAbsence == true
                              ? "The file has no embedded signature, but "
                              : "The file cannot carry an embedded signature, and ")
                       + "the Windows security catalogs could not be searched: " + catalogError,
            };
        }

        if (embeddedAbsence == false)
        {
            // Windows has no Authenticode handler for this format, and no catalog lists the file.
            return new SignatureResult
            {
                Status = SignatureStatus.Unsupported,
                Detail = "Windows has no Authenticode handler for this file format, so it cannot carry an "
                       + "embedded signature, and no security catalog on this computer lists it.",
            };
        }

        // A signable format with neither an embedded signature nor a catalog entry: the file was
        // never signed.
        return new SignatureResult
        {
            Status = SignatureStatus.NotSigned,
            Detail = malformedImage
                ? "The file has no embedded Authenticode signature. Its executable headers are malformed, "
                  + "so no security catalog can list it either."
                : "The file has no embedded Authenticode signature, and no security catalog on this "
                  + "computer lists it.",
        };
    }

    /// <summary>
    /// Whether an attempt's failure was that the file carries no embedded Authenticode signature:
    /// <c>true</c> when the file is of a signable format and carries none, <c>false</c> when
    /// Windows has no Authenticode handler for the format, and <c>null</c> for any other result.
    /// </summary>
    /// <remarks>
    /// "No signature of that kind" is an ordinary state of a file: most files are not signed at
    /// all, and a file with no embedded signature may still be listed in a catalog. "Windows could
    /// not make sense of the signature" is something different - it is what a tampered or
    /// malformed signature produces - and is left to the attempt's own result.
    /// </remarks>
    internal static bool? EmbeddedAbsence(int result, int lastError)
    {
        // Worked cases: result 0x800B0100 with last error 0x800B0100 gives true, and the same
        // result with last error 0x800B0003 gives false. Result 0x800B0100 with last error 0 gives
        // null, which leaves it to Classify, and Classify reports it as Unverifiable because it
        // names no case for that code.
        return result switch
        {
            // The file is not a form Authenticode signatures come in.
            TrustEProviderUnknown or TrustESubjectFormUnknown => false,

            // The file is a signable format and no signature block is present - genuinely unsigned.
            TrustENoSignature when lastError == TrustENoSignature => true,

            // No signature, because no provider recognised the file's format.
            TrustENoSignature when lastError
                is TrustEProviderUnknown or TrustESubjectFormUnknown => false,

            _ => null,
        };
    }

    /// <summary>
    /// Whether the file contains a nonzero declared certificate table.
    /// Used to tell a damaged embedded signature from a file that declares none.
    /// </summary>
    private static bool DeclaresCertificateTable(SafeFileHandle file)
    {
        // Only the first 64 KiB of the file are handed to CertificateTableSize, so nothing
        // declared beyond that offset is examined.
        const int headerLength = FileTypeDetector.HeaderLength;
        // The rented array may be longer than requested, which is why every span below is cut to
        // headerLength or to collected.
        var buffer = ArrayPool<byte>.Shared.Rent(headerLength);
        try
        {
            var collected = 0;
            // RandomAccess.Read may return fewer bytes than asked, so reads repeat at the
            // advancing offset until 64 KiB are gathered or a read returns 0 at end of file. A
            // 300-byte file ends after one read with collected = 300.
            while (collected < headerLength)
            {
                var read = RandomAccess.Read(
                    file, buffer.AsSpan(collected, headerLength - collected), collected);
                if (read == 0)
                {
                    break;
                }

                collected += read;
            }

            var size = ExecutableRules.CertificateTableSize(buffer.AsSpan(0, collected));
            // Null and zero both count as no declared table; only a nonzero size returns true.
            return size is not null && size.GetValueOrDefault() != 0;
        }
        catch (IOException)
        {
            // A file that cannot be read here is treated as declaring no certificate table.
            return false;
        }
        finally
        {
            // Returned in finally, so the buffer goes back to the pool even when an exception
            // other than IOException escapes.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Looks for a signature embedded in the file itself.
    /// </summary>
    private static Attempt VerifyEmbedded(SafeFileHandle file, string path)
    {
        // The unmanaged buffers must outlive the WinVerifyTrust call; the struct addresses them.
        var pathPointer = Marshal.StringToHGlobalUni(path);
        // fileInfoPointer starts at zero so finally frees it only if the allocation below actually
        // happened.
        var fileInfoPointer = IntPtr.Zero;
        // DangerousAddRef sets referenced only once the count is taken, so finally releases
        // exactly what was acquired; if AddRef throws on a closed handle, nothing is released.
        var referenced = false;
        try
        {
            // Windows reads the file through this handle; keep it referenced for the whole call,
            // since the caller's Dispose would otherwise close it while Windows is still reading.
            file.DangerousAddRef(ref referenced);
            // Both the unmanaged path copy and the raw handle are passed, and KnownSubject stays
            // zero, so no subject type is forced on WinTrust.
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = pathPointer,
                FileHandle = file.DangerousGetHandle(),
                KnownSubject = IntPtr.Zero,
            };

            // StructureToPtr is called with fDeleteOld false because the block is fresh from
            // AllocHGlobal and holds no earlier structure to destroy.
            fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            // Run completes both of its WinVerifyTrust calls, the verify and the close, before
            // this finally block frees the buffers they address.
            return Run(
                WinTrust.WinTrustFileInfoChoice,
                fileInfoPointer,
                SignatureSource.Embedded,
                catalogPath: null);
        }
        finally
        {
            if (referenced)
            {
                file.DangerousRelease();
            }

            if (fileInfoPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(fileInfoPointer);
            }

            // pathPointer is allocated before the try, so it is freed on every path that entered
            // it.
            Marshal.FreeHGlobal(pathPointer);
        }
    }

    /// <summary>
    /// Looks for the file among the operating system's security catalogs, by its SHA-256 hash and
    /// then by the default algorithm's. MD5 is deliberately not consulted.
    ///
    /// <para>The search is by the file's hash alone. A catalog legitimately signs the same file
    /// under several names, and a copy of the file passes wherever the content is the same - that
    /// is the point of content-addressed signing, and why the answer carries a hash and never an
    /// identity.</para>
    /// </summary>
    private static SignatureResult? VerifyCatalog(
        SafeFileHandle file, string path, out string? error, out bool malformedImage)
    {
        // Both outs are assigned up front so every path returns defined values; each inner call
        // then overwrites them.
        error = null;
        malformedImage = false;

        // SHA-256 first; the default algorithm as the fallback finds catalogs that list SHA-1 hashes.
        foreach (var algorithm in new[] { "SHA256", null })
        {
            // Worked order: a SHA256 search with no listing and no error returns null, and the
            // loop moves on to the default algorithm. A SHA256 search that fails with an error
            // stops here, and that error is reported without trying the fallback.
            var result = VerifyCatalog(file, path, algorithm, out error, out malformedImage);
            // A malformed image ends the search at once with no error set, so Verify falls through
            // to its absence answers and, for a signable format, the NotSigned wording about
            // malformed headers.
            if (malformedImage)
            {
                return null;
            }

            if (result is not null || error is not null)
            {
                return result;
            }
        }

        return null;
    }

    private static SignatureResult? VerifyCatalog(
        SafeFileHandle file, string path, string? algorithm, out string? error, out bool malformedImage)
    {
        error = null;
        malformedImage = false;

        // A null algorithm asks for the default hash algorithm. A failed open records the reason
        // and returns null, and the outer loop then stops because error is set.
        if (!WinTrust.CryptCATAdminAcquireContext2(out var catalogAdmin, IntPtr.Zero, algorithm, IntPtr.Zero, 0))
        {
            error = "the catalog database could not be opened (" + LastErrorText() + ").";
            return null;
        }

        try
        {
            // The hash is computed once per algorithm and reused both as the search key and,
            // hex-encoded, as the member tag in VerifyCatalogMember.
            var hash = ComputeCatalogHash(catalogAdmin, file, out var hashError, out var hashCode);

            // ERROR_BAD_EXE_FORMAT, plain or as an HRESULT, is Windows refusing to hash a file whose
            // executable headers are malformed: no catalog can list it.
            if (hash is null && (hashCode & 0xFFFF) == ErrorBadExeFormat
                              && hashCode is ErrorBadExeFormat or unchecked((int)0x800700C1))
            {
                malformedImage = true;
                return null;
            }

            if (hash is null)
            {
                error = "the file could not be hashed for the catalog lookup (" + hashError + ").";
                return null;
            }

            var verdict = (SignatureResult?)null;
            var cursor = IntPtr.Zero;
            // At most MaximumCatalogs (16) listings are examined. The previous cursor is passed
            // back on each call so the enumeration continues from it.
            for (var count = 0; count < MaximumCatalogs; count++)
            {
                cursor = WinTrust.CryptCATAdminEnumCatalogFromHash(catalogAdmin, hash, (uint)hash.Length, 0, ref cursor);
                if (cursor == IntPtr.Zero)
                {
                    // Only a zero cursor on the very first call is a search failure. Later, a zero
                    // cursor means the listings ran out, and the first non-trusted verdict kept so
                    // far is returned; error 1168 maps to null, so an unlisted file reads as not
                    // covered rather than failed.
                    if (count == 0)
                    {
                        error = DescribeCatalogLookupFailure(Marshal.GetLastPInvokeError());
                    }

                    return verdict;
                }

                var info = new CatalogInfo { StructSize = (uint)Marshal.SizeOf<CatalogInfo>() };
                // An unreadable entry is skipped. Its message is kept only if none was recorded
                // earlier, and it is cleared later if any catalog produced a verdict.
                if (!WinTrust.CryptCATCatalogInfoFromContext(cursor, ref info, 0))
                {
                    error ??= "the catalog entry could not be read (" + LastErrorText() + ").";
                    continue;
                }

                var attempt = VerifyCatalogMember(catalogAdmin, info.GetCatalogFilePath(), path, file, hash);
                // The first Valid catalog ends the search and wins over earlier failures, so a
                // file listed in one failing and one valid catalog is reported Valid. The cursor
                // is released here because this return skips the release after the loop.
                if (attempt.Status == SignatureStatus.Valid)
                {
                    WinTrust.CryptCATAdminReleaseCatalogContext(catalogAdmin, cursor, 0);
                    error = null;
                    return attempt;
                }

                // Otherwise the first non-trusted answer is kept as the fallback verdict, and
                // later ones never replace it.
                verdict ??= attempt;
            }

            // Reached only after 16 listings without a Valid answer, while the last cursor is
            // still held.
            WinTrust.CryptCATAdminReleaseCatalogContext(catalogAdmin, cursor, 0);

            if (verdict is not null)
            {
                error = null;
            }

            return verdict;
        }
        finally
        {
            // The admin context is released on every path, including the early returns for hashing
            // failures.
            WinTrust.CryptCATAdminReleaseContext(catalogAdmin, 0);
        }
    }

    /// <summary>
    /// Turns the enumerator's first-call error into text for the caller. Code 1168 gives null,
    /// which the callers treat as an empty search; any other code gives "the search failed (...)"
    /// with Windows' message.
    /// </summary>
    internal static string? DescribeCatalogLookupFailure(int error) =>
        error is 1168 ? null : "the search failed (" + Marshal.GetPInvokeErrorMessage(error) + ").";

    /// <summary>
    /// Takes the hash's size from a first call and hashes the file with a second.
    /// </summary>
    private static byte[]? ComputeCatalogHash(
        IntPtr catalogAdmin, SafeFileHandle file, out string? error, out int errorCode)
    {
        // hashLength starts at 0, so the first call only reports the size needed.
        var hashLength = 0U;
        // errorCode stays 0 unless a native hashing call fails, so the size check below can never
        // look like a malformed image.
        errorCode = 0;

        // ERROR_INSUFFICIENT_BUFFER (122) is the expected answer to the sizing call.
        if (!WinTrust.CryptCATAdminCalcHashFromFileHandle2(catalogAdmin, file, ref hashLength, null, 0)
            && Marshal.GetLastPInvokeError() != 122)
        {
            errorCode = Marshal.GetLastPInvokeError();
            error = LastErrorText();
            return null;
        }

        // Sizes of 0 or above 64 bytes are rejected before allocating. A 32-byte SHA-256 answer or
        // a 20-byte SHA-1 answer passes.
        if (hashLength is > 64 or 0)
        {
            error = "Windows reported an unexpected hash size.";
            return null;
        }

        var hash = new byte[(int)hashLength];
        // The array keeps the size reported by the first call.
        if (!WinTrust.CryptCATAdminCalcHashFromFileHandle2(catalogAdmin, file, ref hashLength, hash, 0))
        {
            errorCode = Marshal.GetLastPInvokeError();
            error = LastErrorText();
            return null;
        }

        error = null;
        return hash;
    }

    /// <summary>
    /// Verifies the file as a member of one catalog, identified by its hash and read through the
    /// file's own handle.
    /// </summary>
    private static SignatureResult VerifyCatalogMember(
        IntPtr catalogAdmin, string catalogPath, string path, SafeFileHandle file, byte[] hash)
    {
        // Four unmanaged blocks are made before the try and are all freed in finally. The member
        // tag is the hash as upper-case hex, so bytes 0x0A 0xFF become "0AFF".
        var catalogPathPointer = Marshal.StringToHGlobalUni(catalogPath);
        var memberTagPointer = Marshal.StringToHGlobalUni(Convert.ToHexString(hash));
        var memberFilePathPointer = Marshal.StringToHGlobalUni(path);
        var hashPointer = Marshal.AllocHGlobal(hash.Length);
        var catalogInfoPointer = IntPtr.Zero;
        var referenced = false;
        try
        {
            Marshal.Copy(hash, 0, hashPointer, hash.Length);

            file.DangerousAddRef(ref referenced);
            // CatalogAdmin passes the context the hash was computed under, and both the member
            // path and the raw handle identify the file.
            var catalogInfo = new WinTrustCatalogInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustCatalogInfo>(),
                CatalogVersion = 0,
                CatalogFilePath = catalogPathPointer,
                MemberTag = memberTagPointer,
                MemberFilePath = memberFilePathPointer,
                MemberFile = file.DangerousGetHandle(),
                CalculatedFileHash = hashPointer,
                CalculatedFileHashSize = (uint)hash.Length,
                CatalogContext = IntPtr.Zero,
                CatalogAdmin = catalogAdmin,
            };

            catalogInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustCatalogInfo>());
            Marshal.StructureToPtr(catalogInfo, catalogInfoPointer, false);
            // Run fills Source and CatalogPath for catalog answers, so a non-Unverifiable member
            // result already names the catalog file.
            var attempt = Run(
                WinTrust.WinTrustCatalogChoice, catalogInfoPointer, SignatureSource.Catalog, catalogPath);

            // Reuses the embedded-absence test on the catalog attempt. A no-signature or
            // unknown-format result here concerns the catalog's own signature, so it becomes
            // Unverifiable with the catalog named instead of Run's classification.
            if (EmbeddedAbsence(attempt.Result, attempt.LastError) is not null)
            {
                // The catalog lists the file, but no signature could be processed from it.
                return new SignatureResult
                {
                    Status = SignatureStatus.Unverifiable,
                    Source = SignatureSource.Catalog,
                    CatalogPath = catalogPath,
                    ErrorCode = attempt.Result,
                    Detail = "A security catalog lists this file, but the catalog's own signature could not be "
                             + "processed. " + DescribeResult(attempt.Result),
                };
            }

            return attempt.Signature;
        }
        finally
        {
            if (referenced)
            {
                file.DangerousRelease();
            }

            if (catalogInfoPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(catalogInfoPointer);
            }

            // Freed after the handle reference is dropped; none of these blocks are read once Run
            // has returned.
            Marshal.FreeHGlobal(hashPointer);
            Marshal.FreeHGlobal(memberFilePathPointer);
            Marshal.FreeHGlobal(memberTagPointer);
            Marshal.FreeHGlobal(catalogPathPointer);
        }
    }

    /// <summary>
    /// One WinVerifyTrust call and everything read out of what it returns, for whichever of the two
    /// stores supplied the signature.
    /// </summary>
    /// <remarks>
    /// Revocation is not checked and URLs are retrieved from the cache only: a status check has to
    /// be possible with no network at all.
    /// </remarks>
    private static Attempt Run(uint unionChoice, IntPtr unionData, SignatureSource source, string? catalogPath)
    {
        // StateActionVerify leaves provider state in StateData. ReadSigner walks that state, and
        // the matching close in finally then releases it.
        var data = new WinTrustData
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
            UiChoice = WinTrust.TrustUiNoUi,
            RevocationChecks = WinTrust.RevocationNoCheck,
            UnionChoice = unionChoice,
            UnionData = unionData,
            StateAction = WinTrust.StateActionVerify,
            // WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL
            ProviderFlags = 0x00001010,
        };

        var result = WinTrust.WinVerifyTrust(WinTrust.InvalidHandleValue, WinTrust.GenericVerifyV2, ref data);
        // Read straight after the call, before any other P/Invoke can overwrite it;
        // EmbeddedAbsence relies on this value to tell absence from an unknown format.
        var lastError = Marshal.GetLastPInvokeError();

        try
        {
            // ReadSigner has to run before the close in finally, because the provider data it
            // walks belongs to the state that the close releases.
            var (signer, timestamp) = ReadSigner(data.StateData);
            var (status, problem) = Classify(result);

            // Source is set only for Valid, Invalid and Untrusted, the statuses where a
            // signature was processed. Signer and timestamp are dropped when the file was
            // Inaccessible, and a zero result carries neither ErrorCode nor Detail.
            return new Attempt(result, lastError, new SignatureResult
            {
                Status = status,
                Source = status is SignatureStatus.Valid or SignatureStatus.Invalid or SignatureStatus.Untrusted
                             ? source
                             : null,
                Signer = status == SignatureStatus.Inaccessible ? null : signer,
                TimestampUtc = status == SignatureStatus.Inaccessible ? null : timestamp,
                CatalogPath = source == SignatureSource.Catalog ? catalogPath : null,
                Problem = problem,
                ErrorCode = result == 0 ? null : result,
                Detail = result == 0 ? null : DescribeResult(result),
            });
        }
        finally
        {
            // The state must always be freed back to Windows, or the provider's allocation leaks.
            if (data.StateData != IntPtr.Zero)
            {
                // The same structure, still holding the StateData from verify, is passed back with
                // its action switched to close; a fresh structure would carry no state to close.
                data.StateAction = WinTrust.StateActionClose;
                WinTrust.WinVerifyTrust(WinTrust.InvalidHandleValue, WinTrust.GenericVerifyV2, ref data);
            }
        }
    }

    /// <summary>
    /// The status WinVerifyTrust's result code stands for, plus the problem found when there is
    /// one - the problem is the deeper truth, with the status as its summary.
    /// </summary>
    /// <remarks>
    /// Damage - a broken hash, a bad signature or malformed encoding - is classified first. A
    /// failure to read the file says nothing about its signature, and any result not named here
    /// is reported as unverified.
    /// </remarks>
    internal static (SignatureStatus Status, SignatureProblem? Problem) Classify(int result)
    {
        // Damage first.
        switch (result)
        {
            // Zero is the only result reported as Valid.
            case 0:
                return (SignatureStatus.Valid, null);

            // A digest mismatch is the only result read as a broken signature; the codes below
            // mark the signature data itself as damaged.
            case TrustEBadDigest:
                return (SignatureStatus.Invalid, SignatureProblem.ContentModified);

            case NteBadSignature:
            case CryptEHashValue:
            case CryptEBadMessage:
            case StatusInvalidSignature:
            case TrustENoSignerCertificate:
            case TrustECounterSigner:
            case TrustECertificateSignature:
                return (SignatureStatus.Invalid, SignatureProblem.MalformedSignature);
        }

        // Any ASN.1 encoding error (0x80093000-0x80093FFF) means the signature is malformed.
        if (unchecked((uint)result) >= 0x80093000u && unchecked((uint)result) <= 0x80093FFFu)
        {
            return (SignatureStatus.Invalid, SignatureProblem.MalformedSignature);
        }

        // Anything not matched below, such as TRUST_E_NOSIGNATURE or TRUST_E_FAIL, falls through
        // to Unverifiable with no problem.
        switch (result)
        {
            // The file could not be read: nothing about its signature was learned.
            case unchecked((int)0x80070002): // ERROR_FILE_NOT_FOUND
            case unchecked((int)0x80070003): // ERROR_PATH_NOT_FOUND
            case unchecked((int)0x80070005): // ERROR_ACCESS_DENIED
            case unchecked((int)0x80070015): // ERROR_NOT_READY
            case unchecked((int)0x8007001E): // ERROR_READ_FAULT
            case unchecked((int)0x80070020): // ERROR_SHARING_VIOLATION
            case unchecked((int)0x80070021): // ERROR_LOCK_VIOLATION
            case unchecked((int)0x800703EE): // ERROR_FILE_INVALID
            case CryptEFileError:
                // Inaccessible carries no problem, and Run also drops any signer or timestamp read
                // for it.
                return (SignatureStatus.Inaccessible, null);

            case CryptERevoked:
            case CertERevoked:
                return (SignatureStatus.Untrusted, SignatureProblem.Revoked);

            case CryptESecuritySettings:
                return (SignatureStatus.Untrusted, SignatureProblem.DisallowedByPolicy);

            case TrustETimeStamp:
                return (SignatureStatus.Untrusted, SignatureProblem.Other);

            case TrustEBasicConstraints:
            case TrustEFinancialCriteria:
            case CertERole:
            case CertECritical:
            case CertEPurpose:
            case CertEWrongUsage:
                return (SignatureStatus.Untrusted, SignatureProblem.NotValidForCodeSigning);

            case CertEUntrustedRoot:
            case CertEUntrustedTestRoot:
            case CertEUntrustedCa:
                return (SignatureStatus.Untrusted, SignatureProblem.UntrustedRoot);

            case CertEChaining:
                return (SignatureStatus.Untrusted, SignatureProblem.IncompleteChain);

            case TrustEExplicitDistrust:
                return (SignatureStatus.Untrusted, SignatureProblem.ExplicitlyDistrusted);

            case CertEExpired:
            case CertEValidityPeriodNesting:
                // Both validity-period codes report Expired.
                return (SignatureStatus.Untrusted, SignatureProblem.Expired);
        }

        return (SignatureStatus.Unverifiable, null);
    }

    /// <summary>
    /// Reads the signer's certificate and the timestamp applied to the signature out of the
    /// provider data WinVerifyTrust left in the state handle.
    /// </summary>
    private static (SignerInfo? Signer, DateTimeOffset? Timestamp) ReadSigner(IntPtr stateData)
    {
        // Each zero pointer ends the walk with what was found so far. A missing signer returns
        // nothing, while a missing certificate still returns the timestamp.
        if (stateData == IntPtr.Zero)
        {
            return (null, null);
        }

        var provider = WinTrust.WTHelperProvDataFromStateData(stateData);
        if (provider == IntPtr.Zero)
        {
            return (null, null);
        }

        // The first signer; its first counter signer is the timestamp authority that vouched for
        // when the signature was made.
        var signerPointer = WinTrust.WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        if (signerPointer == IntPtr.Zero)
        {
            return (null, null);
        }

        // The signer structure is copied into managed memory, but its pointers still lead into
        // provider memory that lives only until Run closes the state.
        var sgnr = Marshal.PtrToStructure<CryptProviderSigner>(signerPointer);

        DateTimeOffset? timestamp = null;
        if (sgnr.CounterSignerCount > 0)
        {
            // The counter-signer is fetched only when the signer reports one, and its time is kept
            // only when its own Error is zero, so a failed timestamp leaves TimestampUtc empty.
            var counterSigner = WinTrust.WTHelperGetProvSignerFromChain(provider, 0, true, 0);
            if (counterSigner != IntPtr.Zero)
            {
                var counter = Marshal.PtrToStructure<CryptProviderSigner>(counterSigner);
                if (counter.Error == 0)
                {
                    // The time arrives as two 32-bit halves. The high half is shifted up 32 bits
                    // and OR-ed with the low half, so high 1 and low 5 give 4294967301.
                    timestamp = FromFileTime(((long)counter.VerifyAsOfHigh << 32) | counter.VerifyAsOfLow);
                }
            }
        }

        if (sgnr.CertificateChainCount == 0)
        {
            return (null, timestamp);
        }

        // Index 0 of the signer's chain is taken as the signing certificate itself.
        var certificatePointer = WinTrust.WTHelperGetProvCertFromChain(signerPointer, 0);
        if (certificatePointer == IntPtr.Zero)
        {
            return (null, timestamp);
        }

        var holder = Marshal.PtrToStructure<CryptProviderCertificate>(certificatePointer);
        if (holder.Certificate == IntPtr.Zero)
        {
            return (null, timestamp);
        }

        try
        {
            // Disposed at the end of the try block, after every field has been copied out into
            // strings and dates.
            using var certificate = new X509Certificate2(holder.Certificate);
            // Blank names, serials and thumbprints become null, and validity dates are converted
            // to UTC with a zero offset.
            var signer = new SignerInfo
            {
                CommonName = NullIfEmpty(certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false)),
                Organization = ReadOrganization(certificate.SubjectName),
                Issuer = NullIfEmpty(certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true)),
                SerialNumber = NullIfEmpty(certificate.SerialNumber),
                Thumbprint = NullIfEmpty(certificate.Thumbprint),
                NotBeforeUtc = new DateTimeOffset(certificate.NotBefore.ToUniversalTime(), TimeSpan.Zero),
                NotAfterUtc = new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero),
            };

            return (signer, timestamp);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            // A certificate that cannot be read drops the signer but keeps the timestamp already
            // found.
            return (null, timestamp);
        }
    }

    /// <summary>
    /// The certificate organisation (O=): the Organisation attribute of the Subject DN. Where more
    /// than one is present, the first one found is reported.
    /// </summary>
    private static string? ReadOrganization(X500DistinguishedName subject)
    {
        foreach (var relativeName in subject.EnumerateRelativeDistinguishedNames())
        {
            if (!relativeName.HasMultipleElements && relativeName.GetSingleElementType().Value == "2.5.4.10")
            {
                return NullIfEmpty(relativeName.GetSingleElementValue());
            }
        }

        return null;
    }

    /// <summary>
    /// A UTC timestamp out of the counter-signature. Values that are not positive or lie beyond
    /// the range of <see cref="DateTime"/> give no timestamp rather than an exception.
    /// </summary>
    private static DateTimeOffset? FromFileTime(long fileTime)
    {
        // Zero or negative times, and those at or above the upper bound, return null, so a
        // counter-signer carrying an empty time yields no timestamp.
        if (fileTime <= 0 || fileTime >= 2650467743999999999L)
        {
            return null;
        }

        return new DateTimeOffset(DateTime.FromFileTimeUtc(fileTime), TimeSpan.Zero);
    }

    /// <summary>
    /// What the failure was, named rather than left as "unverified" - GetPInvokeErrorMessage's own
    /// "no description" text is not shown, since it carries no information a reader wants.
    /// </summary>
    internal static string DescribeResult(int result)
    {
        // The signed value is rendered as eight upper-case hex digits of its bit pattern, so
        // -2146762496 becomes 0x800B0100.
        var code = "0x" + result.ToString("X8", CultureInfo.InvariantCulture);

        var text = Marshal.GetPInvokeErrorMessage(result);
        // The message is replaced when it is blank, an "Unknown error" placeholder, or only echoes
        // the code with or without its 0x prefix. Otherwise it is trimmed, its final period
        // removed and the code appended, so "Some text." becomes "Some text (0x80096010).".
        if (string.IsNullOrWhiteSpace(text)
            || text.StartsWith("Unknown error", StringComparison.OrdinalIgnoreCase)
            || text.Contains(code, StringComparison.OrdinalIgnoreCase)
            || text.Contains(code[2..], StringComparison.OrdinalIgnoreCase))
        {
            return "Windows returned " + code + ", for which it has no description.";
        }

        return text.Trim().TrimEnd('.') + " (" + code + ").";
    }

    /// <summary>
    /// The error of the most recent P/Invoke on this thread, spelled out.
    /// </summary>
    private static string LastErrorText() => Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError());

    /// <summary>
    /// Whitespace-only strings count as empty, so a name made only of spaces is reported as absent.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>One verification attempt and what Windows said about it.</summary>
    private readonly record struct Attempt(int Result, int LastError, SignatureResult Signature);
}
