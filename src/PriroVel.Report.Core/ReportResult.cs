/*
 * Totals and output details of one written report, including whether it is password-protected.
 */
namespace PriroVel.Report.Core;

public sealed record ReportResult(
    string OutputFile,
    long Folders,
    long Files,
    long Bytes,
    int UnreadableFolders,
    long ReportBytes,
    bool Protected);
