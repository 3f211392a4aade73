/*
 * How AuthenticodeVerifier reads what WinVerifyTrust answered: the status and problem each result
 * code stands for, whether a failed embedded check means the file carries no signature, and the
 * answer an empty file gets before any native call.
 */
using Microsoft.Win32.SafeHandles;

namespace FileScope.Windows.Tests;

/// <summary>
/// Classify and EmbeddedAbsence depend only on the codes given to them, so they are tested directly
/// with the verifier's own constants and need no file or native call. Verify is handed a handle
/// that was never opened together with a zero length, so it has to answer from the length alone
/// before touching the handle.
/// </summary>
public sealed class AuthenticodeVerifierTests
{
    /// <summary>
    /// Comparing tuples checks the status and the problem together. The problem is null for Valid,
    /// Inaccessible and Unverifiable, and a timestamp failure falls to Other. The unchecked casts
    /// let codes with the high bit set be written as negative ints.
    /// </summary>
    [Theory]
    [InlineData(0, SignatureStatus.Valid, null)]
    [InlineData(AuthenticodeVerifier.TrustEBadDigest, SignatureStatus.Invalid, SignatureProblem.ContentModified)]
    [InlineData(AuthenticodeVerifier.NteBadSignature, SignatureStatus.Invalid, SignatureProblem.MalformedSignature)]
    [InlineData(unchecked((int)0x80093102), SignatureStatus.Invalid, SignatureProblem.MalformedSignature)] // an ASN.1 error
    [InlineData(unchecked((int)0x80070020), SignatureStatus.Inaccessible, null)] // ERROR_SHARING_VIOLATION
    [InlineData(AuthenticodeVerifier.CertERevoked, SignatureStatus.Untrusted, SignatureProblem.Revoked)]
    [InlineData(AuthenticodeVerifier.CryptESecuritySettings, SignatureStatus.Untrusted, SignatureProblem.DisallowedByPolicy)]
    [InlineData(AuthenticodeVerifier.TrustETimeStamp, SignatureStatus.Untrusted, SignatureProblem.Other)]
    [InlineData(AuthenticodeVerifier.CertEWrongUsage, SignatureStatus.Untrusted, SignatureProblem.NotValidForCodeSigning)]
    [InlineData(AuthenticodeVerifier.CertEUntrustedRoot, SignatureStatus.Untrusted, SignatureProblem.UntrustedRoot)]
    [InlineData(AuthenticodeVerifier.CertEChaining, SignatureStatus.Untrusted, SignatureProblem.IncompleteChain)]
    [InlineData(AuthenticodeVerifier.TrustEExplicitDistrust, SignatureStatus.Untrusted, SignatureProblem.ExplicitlyDistrusted)]
    [InlineData(AuthenticodeVerifier.CertEExpired, SignatureStatus.Untrusted, SignatureProblem.Expired)]
    [InlineData(AuthenticodeVerifier.TrustENoSignature, SignatureStatus.Unverifiable, null)]
    public void Classify_maps_each_result_to_the_contract_status_and_problem(int result, SignatureStatus status,
        SignatureProblem? problem)
        => Assert.Equal((status, problem), AuthenticodeVerifier.Classify(result));

    /// <summary>
    /// Three outcomes: true when both the result and the last error are the no-signature code;
    /// false when the result is some other code or the last error reports an unknown subject form;
    /// null when the last error is 0, which leaves the answer undecided.
    /// </summary>
    [Theory]
    [InlineData(AuthenticodeVerifier.TrustEProviderUnknown, 0, false)]
    [InlineData(AuthenticodeVerifier.TrustENoSignature, AuthenticodeVerifier.TrustENoSignature, true)]
    [InlineData(AuthenticodeVerifier.TrustENoSignature, AuthenticodeVerifier.TrustESubjectFormUnknown, false)]
    [InlineData(AuthenticodeVerifier.TrustENoSignature, 0, null)]
    public void EmbeddedAbsence_tells_an_unsigned_file_from_an_unsupported_format(int result, int lastError,
        bool? expected)
        => Assert.Equal(expected, AuthenticodeVerifier.EmbeddedAbsence(result, lastError));

    [Fact]
    public void Verify_answers_an_empty_file_as_unsupported_without_asking_windows()
    {
        // A default SafeFileHandle wraps no open file, so the expected answer can only come from
        // the zero-length check made before any use of the handle.
        using var neverOpened = new SafeFileHandle();

        var result = AuthenticodeVerifier.Verify(neverOpened, @"\\?\C:\empty.exe", length: 0);

        Assert.Equal(SignatureStatus.Unsupported, result.Status);
        // Source and ErrorCode stay null because no verification was attempted.
        Assert.Null(result.Source);
        Assert.Null(result.ErrorCode);
    }
}
