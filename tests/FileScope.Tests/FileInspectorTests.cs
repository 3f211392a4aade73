/*
 * FileInspector's change detection and failure results, over a fake file source whose file can
 * grow, fail or be shared with a writer while it is read.
 */
using FileScope.Core.Inspection;
using FileScope.Core.Platform;

namespace FileScope.Tests;

/// <summary>
/// FileInspector runs over a FakeSource that returns a fixed open outcome, usually an in-memory
/// FakeFile. The file can grow during hashing, fail past an offset or report that writers are not
/// excluded, and each test checks the hash, stability and findings that result. The failed-open
/// test checks that every layer of the result still receives a status.
/// </summary>
public sealed class FileInspectorTests
{
    [Fact]
    public async Task File_that_grows_while_hashed_has_no_hash_and_is_marked_changed()
    {
        // 3 MiB forces hashing to read more than once. Growth happens on the first read at a
        // nonzero offset, so the version stamp differs once the reads are done.
        var file = new FakeFile(new byte[3 * 1024 * 1024]) { GrowAfterFirstRead = true };

        var result = await Inspect(file);

        Assert.Equal(HashStatus.FileChanged, result.Hash.Status);
        Assert.Null(result.Hash.Sha256);
        Assert.Equal(ContentStability.Changed, result.Stability);
        Assert.Contains(result.Findings, finding => finding.Code == "content-changed");
        // The file is disposed even though the run ended in a detected change.
        Assert.True(file.Disposed);
    }

    [Fact]
    public async Task Stability_tells_excluded_writers_from_present_ones()
    {
        var excluded = await Inspect(new FakeFile(Samples.Text));
        // When writers are not excluded the result drops from Stable to NoChangeDetected and an
        // open-for-writing finding is added.
        var shared = await Inspect(new FakeFile(Samples.Text) { WritersExcluded = false });
        // With no hash the content is never read, so no claim about stability can be made.
        var unhashed = await Inspect(new FakeFile(Samples.Text), new FileInspectionRequest("a.txt") { ComputeSha256 = false });

        Assert.Equal(ContentStability.Stable, excluded.Stability);
        Assert.Equal(ContentStability.NoChangeDetected, shared.Stability);
        Assert.Contains(shared.Findings, finding => finding.Code == "open-for-writing");
        Assert.Equal(ContentStability.NotRead, unhashed.Stability);
    }

    [Fact]
    public async Task Read_error_while_hashing_gives_an_unavailable_hash_with_the_reason()
    {
        // Reads from 1 MiB onwards throw, so hashing fails partway. The exception message becomes
        // the hash detail.
        var result = await Inspect(new FakeFile(new byte[2 * 1024 * 1024]) { FailPastOffset = 1024 * 1024 });

        Assert.Equal(HashStatus.Unavailable, result.Hash.Status);
        Assert.Equal("device error", result.Hash.Detail);
        Assert.Equal(ContentStability.NotRead, result.Stability);
    }

    [Fact]
    public async Task Failed_open_still_gives_a_whole_result()
    {
        // The inspector returns this metadata instance unchanged, and every layer gets a status
        // that says it was not done.
        var metadata = new FileMetadata { Name = "gone.pdf", Extension = ".pdf" };
        var source = new FakeSource(FileOpenOutcome.Failed(InspectionStatus.AccessDenied, "Access is denied.", metadata));

        var result = await new FileInspector(source).InspectAsync(new FileInspectionRequest("gone.pdf"));

        Assert.Equal(InspectionStatus.AccessDenied, result.Status);
        Assert.Equal("Access is denied.", result.StatusDetail);
        Assert.Same(metadata, result.Metadata);
        Assert.Equal(FileTypeStatus.Unavailable, result.Type.Status);
        Assert.Equal(ExtensionCheckStatus.NotAssessed, result.Extension.Status);
        Assert.Equal(HashStatus.Unavailable, result.Hash.Status);
        Assert.Equal(SignatureStatus.NotChecked, result.Signature.Status);
        Assert.Equal(MarkOfTheWebStatus.NotChecked, result.MarkOfTheWeb.Status);
        Assert.Equal("not-inspected", Assert.Single(result.Findings).Code);
    }

    private static Task<FileInspectionResult> Inspect(FakeFile file, FileInspectionRequest? request = null)
        => new FileInspector(new FakeSource(FileOpenOutcome.Opened(file)))
            .InspectAsync(request ?? new FileInspectionRequest("a.txt"));

    /// <summary>
    /// The same outcome is returned for every path and flag.
    /// </summary>
    private sealed class FakeSource(FileOpenOutcome outcome) : IFileSource
    {
        public FileOpenOutcome Open(string requestedPath, bool allowCloudDownload, CancellationToken cancellationToken)
            => outcome;
    }

    /// <summary>A file in memory that can grow once while it is hashed, or fail past an offset.</summary>
    private sealed class FakeFile(byte[] content) : IInspectableFile
    {
        /// <summary>
        /// The original length is kept so that growth happens only once.
        /// </summary>
        private readonly int _length = content.Length;
        private byte[] _content = content;

        public bool GrowAfterFirstRead { get; init; }

        public long? FailPastOffset { get; init; }

        public bool WritersExcluded { get; init; } = true;

        public bool Disposed { get; private set; }

        public FileMetadata Metadata => new() { Name = "a.txt", Extension = ".txt", SizeBytes = _content.Length };

        public int Read(long offset, Span<byte> buffer)
        {
            // With FailPastOffset null the lifted comparison is false, so no read fails.
            if (offset >= FailPastOffset)
            {
                throw new IOException("device error");
            }

            // Past the end the count clamps to 0. For example, 10 bytes read at offset 12 into a
            // buffer of 4 gives 0.
            var count = (int)Math.Max(0, Math.Min(buffer.Length, _content.Length - offset));
            // The start is clamped to the length so that AsSpan does not throw when the offset
            // lies past the end.
            _content.AsSpan((int)Math.Min(offset, _content.Length), count).CopyTo(buffer);
            // A read at offset 0 never triggers growth. After the first growth the length no
            // longer equals _length, so the file grows by 10 bytes only once.
            if (GrowAfterFirstRead && offset > 0 && _content.Length == _length)
            {
                Array.Resize(ref _content, _content.Length + 10);
            }

            return count;
        }

        /// <summary>
        /// The stamp depends only on the length, so growth is the only change it can show.
        /// </summary>
        public FileVersionStamp CaptureVersion() => new(_content.Length, DateTimeOffset.UnixEpoch, null);

        public SignatureResult VerifySignature(CancellationToken cancellationToken) => new() { Status = SignatureStatus.NotSigned };

        public MarkOfTheWebResult ReadMarkOfTheWeb(CancellationToken cancellationToken) => new() { Status = MarkOfTheWebStatus.Absent };

        public void Dispose() => Disposed = true;
    }
}
