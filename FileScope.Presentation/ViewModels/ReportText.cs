/*
 * Builds the export text top to bottom in one StringBuilder. It writes a title block with the file
 * name and headline, then the optional mismatch and banner notes, the summary and timestamps.
 * After that comes each step with its heading, headline, aligned fields, notes and explanation,
 * then the findings if there are any, and finally fixed closing lines. Every line passes through
 * Line, which ends it with CRLF. Indented lines pass through Pad. Nothing is kept between calls.
 */
using FileScope.Presentation.Formatting;

namespace FileScope.Presentation.ViewModels;

/// <summary>Plain text rendering of a report, for clipboard and file export. CRLF keeps it readable in Notepad.</summary>
internal static class ReportText
{
    private const string NewLine = "\r\n";
    /// <summary>
    /// Finding explanations are padded twice, so they sit four spaces in.
    /// </summary>
    private const int Indent = 2;

    public static string Build(ReportViewModel report, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(format);

        var text = new System.Text.StringBuilder();
        Line(text, "FileScope report");
        // Sixteen equals signs, the length of the title above, so the rule underlines it exactly.
        Line(text, new string('=', 16));
        Line(text, report.FileName);
        Line(text, report.HeadlineDetail is null ? report.Headline : report.Headline + " (" + report.HeadlineDetail + ")");
        if (report.MismatchText is not null)
        {
            Line(text, report.MismatchText);
        }
        if (report.Banner is not null)
        {
            Line(text);
            Line(text, "Note: " + report.Banner);
        }

        Line(text);
        Line(text, report.Summary);
        Line(text);
        foreach (var stamp in report.Stamps)
        {
            // Labels are left-aligned in ten characters. A longer label is not cut, so its value
            // just starts later.
            Line(text, $"{stamp.Label,-10} {stamp.Value}");
        }

        // The widest label of this report decides one column for the whole listing, so values start alike in every step.
        var labelWidth = report.Steps.SelectMany(step => step.Fields).Select(field => field.Label.Length).DefaultIfEmpty(0).Max();
        foreach (var step in report.Steps)
        {
            Line(text);
            Line(text, $"{step.Number} {step.Title.ToUpperInvariant()} - {step.StateText}");
            if (step.Headline is not null)
            {
                Line(text, Pad(step.Headline));
            }
            foreach (var field in step.Fields)
            {
                // CRLF is first turned into LF, so splitting on LF leaves no stray CR. For
                // example, "a\r\nb" becomes "a" and "b".
                var lines = field.Value.Replace(NewLine, "\n", StringComparison.Ordinal).Split('\n');
                // With a widest label of 8, "Size" is padded to 8 and followed by two spaces after
                // the indent, so every value starts at column 12.
                Line(text, Pad(field.Label.PadRight(labelWidth) + "  " + lines[0]));
                foreach (var line in lines.Skip(1))
                {
                    // Continuation lines leave the label column blank, so they line up under the
                    // first line of the value.
                    Line(text, Pad(new string(' ', labelWidth) + "  " + line));
                }
                if (field.Note is not null)
                {
                    Line(text, Pad(new string(' ', labelWidth) + "  (" + field.Note + ")"));
                }
            }
            // Headline and Explanation are tested only against null, so an empty string still
            // writes an indented empty line.
            if (step.Explanation is not null)
            {
                Line(text, Pad(step.Explanation));
            }
        }

        // The whole FINDINGS section, including its blank separator line, is left out when the
        // list is empty.
        if (report.Findings.Count > 0)
        {
            Line(text);
            Line(text, "FINDINGS");
            foreach (var finding in report.Findings)
            {
                Line(text, Pad("[" + finding.SeverityText + "] " + finding.Title));
                Line(text, Pad(Pad(finding.Explanation)));
            }
        }

        Line(text);
        Line(text, report.InspectedText + " (" + ValueFormat.TimestampUtc(report.Result.StartedAtUtc) + ").");
        Line(text, "FileScope read the file without running, changing or uploading it.");
        // Appended directly rather than through Line, but it still ends with NewLine, so the text
        // always ends with CRLF.
        text.Append("FileScope describes what this file is and what Windows can verify about it. It does not decide whether the file is safe.").Append(NewLine);
        return text.ToString();
    }

    private static string Pad(string value) => new string(' ', Indent) + value;

    /// <summary>
    /// The default empty value writes a blank line, which is used to separate sections.
    /// </summary>
    private static void Line(System.Text.StringBuilder text, string value = "")
    {
        text.Append(value).Append(NewLine);
    }
}
