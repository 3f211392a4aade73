/*
 * Prints the inspection result as labelled sections. The file section is always printed; content,
 * hash, signature and origin follow only for an inspected file, and findings come last in every
 * case. Every value goes through Line, which escapes, caps and aligns it under a 14-character
 * label column, and times are converted to the time zone passed in. The instance holds only the
 * writer and time zone, so it can render any result.
 */
using System.Globalization;
using FileScope.Contracts;
using FileScope.Core;
using FileScope.Core.Reporting;

namespace FileScope.Cli;

/// <summary>
/// Renders the result for a person. Every string that came from the inspected file is escaped; nothing in it is
/// executed or followed. Always English.
/// </summary>
internal sealed class HumanRenderer
{
    /// <summary>
    /// The writer is not owned here: it is never flushed or disposed by this class.
    /// </summary>
    private readonly TextWriter _output;
    private readonly TimeZoneInfo _timeZone;

    internal HumanRenderer(TextWriter output, TimeZoneInfo timeZone)
    {
        _output = output;
        _timeZone = timeZone;
    }

    internal void Render(FileInspectionResult result, string version)
    {
        // The banner is written directly, not through Line, so the version is printed without
        // escaping.
        _output.WriteLine("FileScope " + version + ". Read-only: the file was not run, changed or uploaded.");
        _output.WriteLine();

        // Printed even for a failed inspection, so the user still sees which path was tried and
        // why it failed.
        RenderFile(result);

        // The later sections are skipped because they would only show empty states for a file that
        // was never read.
        if (result.Status == InspectionStatus.Completed)
        {
            RenderType(result);
            RenderHash(result.Hash);
            RenderSignature(result.Signature);
            RenderMarkOfTheWeb(result.MarkOfTheWeb);
        }

        RenderFindings(result.Findings);
    }

    private void RenderFile(FileInspectionResult result)
    {
        var metadata = result.Metadata;
        Heading("File");
        Line("Name", metadata.Name);
        // Falls back to the requested path when no full path was resolved. The cap is larger than
        // the 1024 default, so long paths are shown whole.
        Line("Path", metadata.FullPath ?? result.RequestedPath, 32768);
        Line("Status", StatusText(result));
        if (result.StatusDetail is not null)
        {
            // An empty label writes the value on a continuation line, under the values above it.
            Line(string.Empty, result.StatusDetail);
        }

        if (metadata.SizeBytes is { } size)
        {
            Line("Size", FormatSize(size));
        }

        OptionalTime("Created", metadata.CreatedUtc);
        OptionalTime("Modified", metadata.LastModifiedUtc);
        OptionalTime("Accessed", metadata.LastAccessedUtc);
        OptionalTime("Changed", metadata.MetadataChangedUtc);
        if (metadata.Attributes is { } attributes)
        {
            var flags = ReportNames.Attributes(attributes);
            Line("Attributes", flags.Count == 0 ? "none" : string.Join(", ", flags));
        }

        if (metadata.LinkTarget is not null)
        {
            Line("Link target", metadata.LinkTarget);
        }

        // The 'is > 1' pattern fails for null and for 1, so the line appears only when the file
        // has more than one name.
        if (metadata.HardLinkCount is > 1)
        {
            Line("Hard links", metadata.HardLinkCount.Value.ToString(CultureInfo.InvariantCulture));
        }

        if (metadata.FileSystem is not null)
        {
            // IsNetworkPath is nullable, so '(network)' is added only for an explicit true.
            Line("File system", metadata.FileSystem + (metadata.IsNetworkPath == true ? " (network)" : string.Empty));
        }

        _output.WriteLine();
    }

    /// <summary>
    /// Stability only qualifies the Completed status. Undefined enum values fall to the generic
    /// texts.
    /// </summary>
    private static string StatusText(FileInspectionResult result) => result.Status switch
    {
        InspectionStatus.Completed => result.Stability switch
        {
            ContentStability.Stable => "Inspected (other programs could not write to it while it was read)",
            ContentStability.NoChangeDetected => "Inspected (another program had it open for writing; no change detected)",
            ContentStability.Changed => "Inspected, but the file CHANGED while it was read",
            _ => "Inspected",
        },
        InspectionStatus.NotFound => "Not found",
        InspectionStatus.AccessDenied => "Access denied",
        InspectionStatus.InUse => "In use by another program",
        InspectionStatus.NotAFile => "Not a file",
        InspectionStatus.InvalidPath => "Invalid path",
        InspectionStatus.OnlineOnly => "Online-only cloud file (content not downloaded)",
        _ => "Could not be inspected",
    };

    private void RenderType(FileInspectionResult result)
    {
        var type = result.Type;
        Heading("Content");

        if (type.Match is { } match)
        {
            // Appended after the confidence word, giving for example 'medium, ambiguous'.
            var ambiguous = type.Status == FileTypeStatus.Ambiguous ? ", ambiguous" : string.Empty;
            Line("Type", match.Type.Name);
            if (match.Details is not null)
            {
                Line(string.Empty, match.Details);
            }

            Line("Confidence", ConfidenceText(match.Confidence) + ambiguous);
            Line("Evidence", match.Evidence);
            foreach (var alternative in type.Alternatives)
            {
                Line("Also matches", $"{alternative.Type.Name} ({ConfidenceText(alternative.Confidence)}): {alternative.Evidence}");
            }
        }
        else
        {
            // Every status other than Unrecognized and Empty, including Unavailable, is shown as
            // unreadable content.
            Line("Type", type.Status switch
            {
                FileTypeStatus.Unrecognized => "Not recognised",
                FileTypeStatus.Empty => "Empty file",
                _ => "Unknown (content could not be read)",
            });
            if (type.Detail is not null)
            {
                Line(string.Empty, type.Detail);
            }
        }

        var extension = result.Extension;
        var extensionText = extension.Status switch
        {
            ExtensionCheckStatus.Consistent => "consistent",
            ExtensionCheckStatus.Mismatch => "MISMATCH",
            ExtensionCheckStatus.NoExtension => "none",
            _ => "not compared",
        };
        // With no extension, only the status word is printed. Otherwise it follows in brackets,
        // for example 'name (MISMATCH)'.
        Line("Extension", extension.Extension is null ? extensionText : extension.Extension + " (" + extensionText + ")");
        Line(string.Empty, extension.Explanation);
        _output.WriteLine();
    }

    private void RenderHash(HashResult hash)
    {
        Heading("Hash");
        // Statuses that are not listed, as well as Unavailable, print 'unavailable', but the
        // detail line below is shown only for Unavailable.
        var value = hash.Status switch
        {
            HashStatus.Computed => hash.Sha256,
            HashStatus.NotRequested => "not calculated (--no-hash)",
            HashStatus.FileChanged => "withheld: the file changed while it was read",
            _ => "unavailable",
        };
        Line("SHA-256", value);
        if (hash.Status == HashStatus.Unavailable && hash.Detail is not null)
        {
            Line(string.Empty, hash.Detail);
        }

        _output.WriteLine();
    }

    private void RenderSignature(SignatureResult signature)
    {
        Heading("Signature");
        // The source suffix is attached only to the Valid, Invalid and Untrusted texts.
        var source = signature.Source switch
        {
            SignatureSource.Embedded => " (embedded)",
            SignatureSource.Catalog => " (Windows security catalog)",
            _ => string.Empty,
        };

        var status = signature.Status switch
        {
            SignatureStatus.Valid => "Valid" + source,
            SignatureStatus.NotSigned => "Not signed",
            SignatureStatus.Invalid => "INVALID" + source + (signature.Problem == SignatureProblem.ContentModified
                ? ": the file was changed after signing"
                : ": the signature is damaged"),
            SignatureStatus.Untrusted => "Not trusted on this computer" + source,
            SignatureStatus.Unverifiable => "Could not be verified",
            SignatureStatus.Inaccessible => "Could not be read",
            SignatureStatus.Unsupported => "Not applicable: this format cannot carry an Authenticode signature",
            _ => "Not checked",
        };
        Line("Status", status);

        if (signature.Signer is { } signer)
        {
            // Publisher and Signer labels are used only for a valid signature; the issuer,
            // thumbprint and dates below are shown in either case.
            if (signature.Status == SignatureStatus.Valid)
            {
                Line("Publisher", signer.Publisher ?? "(name not available)");
                Line("Signer", signer.CommonName ?? "(not available)");
            }
            else
            {
                // An unverified claim is shown only as a claim, and never labelled as the publisher.
                Line("Claims to be", (signer.Publisher ?? "(no name)") + " (UNVERIFIED)");
            }

            if (signer.Issuer is not null)
            {
                Line("Issued by", signer.Issuer);
            }

            if (signer.Thumbprint is not null)
            {
                Line("Thumbprint", signer.Thumbprint);
            }

            if (signer.NotBeforeUtc is not null || signer.NotAfterUtc is not null)
            {
                // Either bound may be missing: FormatTime prints 'unknown' for it, so the line
                // still reads 'valid X to unknown'.
                Line("Certificate", "valid " + FormatTime(signer.NotBeforeUtc) + " to " + FormatTime(signer.NotAfterUtc));
            }
        }

        if (signature.TimestampUtc is not null)
        {
            Line("Signed at", FormatTime(signature.TimestampUtc) + " (trusted timestamp)");
        }

        if (signature.CatalogPath is not null)
        {
            Line("Catalog", signature.CatalogPath);
        }

        // A valid signature hides its detail; every other status shows it when present.
        if (signature.Status != SignatureStatus.Valid && signature.Detail is not null)
        {
            Line("Detail", signature.Detail);
        }

        // The note is left out only when no verification was attempted.
        if (signature.Status is not (SignatureStatus.NotChecked or SignatureStatus.Unsupported))
        {
            Line("Note", "Verified offline against this computer's trusted certificates; revocation was not checked online.");
        }

        _output.WriteLine();
    }

    private void RenderMarkOfTheWeb(MarkOfTheWebResult mark)
    {
        Heading("Origin (Mark-of-the-Web)");
        var status = mark.Status switch
        {
            MarkOfTheWebStatus.Present when mark.ZoneId is not null => $"Present: {FileScope.Core.Inspection.FindingsBuilder.ZoneName(mark)} zone (ZoneId {mark.ZoneId.Value.ToString(CultureInfo.InvariantCulture)})",
            MarkOfTheWebStatus.Present => "Present, but without a valid zone",
            MarkOfTheWebStatus.Absent => "None recorded (this does not mean the file is trustworthy)",
            MarkOfTheWebStatus.Unsupported => "Not possible on this file system",
            MarkOfTheWebStatus.Unavailable => "Could not be read",
            _ => "Not checked",
        };
        Line("Status", status);

        if (mark.HostUrl is not null)
        {
            Line("Download URL", mark.HostUrl);
        }

        if (mark.ReferrerUrl is not null)
        {
            Line("Referrer", mark.ReferrerUrl);
        }

        if (mark.LastWriterPackageFamilyName is not null)
        {
            Line("Written by app", mark.LastWriterPackageFamilyName);
        }

        // NotChecked hides its detail, so --no-motw prints only 'Not checked'.
        if (mark.Detail is not null && mark.Status != MarkOfTheWebStatus.NotChecked)
        {
            Line("Detail", mark.Detail);
        }

        _output.WriteLine();
    }

    private void RenderFindings(IReadOnlyList<InspectionFinding> findings)
    {
        // The heading carries the count, for example 'Findings (2)'.
        Heading(findings.Count == 0 ? "Findings: none" : "Findings (" + findings.Count.ToString(CultureInfo.InvariantCulture) + ")");
        foreach (var finding in findings)
        {
            // Each tag is padded to nine characters, the width of '[warning]', so titles line up.
            // The explanation's 12-space indent is 2 + 9 + 1, which places it under the title.
            var severity = finding.Severity switch
            {
                FindingSeverity.Warning => "[warning]",
                FindingSeverity.Notice => "[notice] ",
                _ => "[info]   ",
            };
            // Titles are capped at 1024 characters and explanations at 4096.
            _output.WriteLine("  " + severity + " " + DisplayText.Escape(finding.Title, 1024));
            _output.WriteLine("            " + DisplayText.Escape(finding.Explanation, 4096));
        }
    }

    private void OptionalTime(string label, DateTimeOffset? value)
    {
        if (value is not null)
        {
            Line(label, FormatTime(value));
        }
    }

    private void Heading(string text) => _output.WriteLine(text);

    /// <summary>
    /// Writes one "label: value" line. Every value that came from the inspected file or its environment is escaped
    /// first, so a file cannot inject terminal control sequences or a forged second line.
    /// </summary>
    private void Line(string label, string value, int maximumLength = 1024)
    {
        var escaped = DisplayText.Escape(value, maximumLength);
        // Labels are padded to 14 characters; the longest one used, 'Written by app', fits
        // exactly. An empty label becomes 17 spaces, which is the same 2 + 14 + 1 offset, so
        // continuation lines align with values.
        _output.WriteLine(label.Length == 0 ? "  " + new string(' ', 14) + " " + escaped : "  " + label.PadRight(14) + " " + escaped);
    }

    /// <summary>
    /// Null prints 'unknown'. Otherwise the value is converted to the renderer's time zone and
    /// printed in the invariant culture with its offset, so the output does not depend on the
    /// machine's locale.
    /// </summary>
    internal string FormatTime(DateTimeOffset? value)
        => value is null
            ? "unknown"
            : TimeZoneInfo.ConvertTime(value.Value, _timeZone).ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sizes below 1024 print only the exact count, with 'byte' singular for 1. For 1536, the loop
    /// divides once to 1.5 with index 0, giving '1,536 bytes (1.5 KiB)'. For 1048575, the value is
    /// 1023.999, which stays in KiB and rounds to '1024.0 KiB'.
    /// </summary>
    internal static string FormatSize(long bytes)
    {
        var exact = bytes.ToString("N0", CultureInfo.InvariantCulture) + (bytes == 1 ? " byte" : " bytes");
        if (bytes < 1024)
        {
            return exact;
        }

        string[] units = ["KiB", "MiB", "GiB", "TiB", "PiB", "EiB"];
        double value = bytes;
        // Starting at -1 is safe: bytes is at least 1024 here, so the loop runs at least once. The
        // unit cap is never reached, because long's largest value is below 1024 EiB.
        var index = -1;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return $"{exact} ({value.ToString("0.0", CultureInfo.InvariantCulture)} {units[index]})";
    }

    /// <summary>
    /// Anything other than High or Medium, including undefined values, reads as 'low'.
    /// </summary>
    private static string ConfidenceText(IdentificationConfidence confidence) => confidence switch
    {
        IdentificationConfidence.High => "high",
        IdentificationConfidence.Medium => "medium",
        _ => "low",
    };
}
