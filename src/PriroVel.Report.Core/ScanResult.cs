/*
 * Holds the scanned folder list and derives file, byte and failure figures from it each time they
 * are read.
 */
namespace PriroVel.Report.Core;

public sealed class ScanResult {
    public required List<ScannedFolder> Folders { get; init; }

    /// <summary>
    /// Each count is widened to long before summing, so the total cannot overflow int.
    /// </summary>
    public long FileCount => Folders.Sum(static f => (long)f.Files.Count);
    public long TotalBytes => Folders.Sum(static f => f.Files.Sum(static x => x.Size));
    public IEnumerable<ScannedFolder> FailedFolders => Folders.Where(static f => f.Error != null);
}
