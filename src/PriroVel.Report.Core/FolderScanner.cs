using System.Diagnostics;
using System.Security;

namespace PriroVel.Report.Core;

/// <summary>
/// Walks a directory tree iteratively (no recursion, so no stack overflow on
/// pathologically deep trees) and produces a <see cref="ScanResult"/> where every
/// folder already holds its naturally sorted files.
/// </summary>
public static class FolderScanner
{
    /// <summary>
    /// Throws DirectoryNotFoundException for a missing root and OperationCanceledException on
    /// cancel; unreadable subfolders never throw, they are recorded via ScannedFolder.Error.
    /// </summary>
    public static ScanResult Scan(
        string rootFolder,
        ScanOptions options,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancel = default)
    {
        var root = new DirectoryInfo(rootFolder);
        if (!root.Exists)
            throw new DirectoryNotFoundException($"Folder not found: {rootFolder}");

        // ReparsePoint always skipped - junctions/symlinks would loop or walk off-disk.
        FileAttributes skip = FileAttributes.ReparsePoint;
        if (!options.IncludeHidden) skip |= FileAttributes.Hidden;
        if (!options.IncludeSystem) skip |= FileAttributes.System;

        var enumOptions = new EnumerationOptions
        {
            RecurseSubdirectories = false,   // iterate manually via the queue
            IgnoreInaccessible = false,      // let EnumerateFileSystemInfos throw; we catch per folder
            ReturnSpecialDirectories = false,
            AttributesToSkip = skip,
        };

        var folders = new List<ScannedFolder>();
        // parentIdx is index into folders of an already-added parent; -1 = root.
        var queue = new Queue<(DirectoryInfo dir, int parentIdx)>();
        queue.Enqueue((root, -1));

        long fileCount = 0, totalBytes = 0;
        var sw = Stopwatch.StartNew();

        // Breadth-first queue, so a parent is always added before its children and every Parent
        // index points backwards into folders.
        while (queue.Count > 0)
        {
            cancel.ThrowIfCancellationRequested();

            var (dir, parent) = queue.Dequeue();
            // Captured before Add, so this is the index the children enqueued below will record as
            // their parent.
            int myIdx = folders.Count;

            // The root entry gets its own label; a volume root keeps its path as label.
            var folder = new ScannedFolder
            {
                Name = parent < 0 ? RootLabel(dir) : dir.Name,
                Parent = parent,
                Modified = Unix(FileTimeOf(() => dir.LastWriteTimeUtc)),
            };
            folders.Add(folder);

            var subdirs = new List<DirectoryInfo>();
            try
            {
                // Enumeration is lazy, so an access error can surface midway; files added before
                // it stay in the folder alongside the Error.
                foreach (var entry in dir.EnumerateFileSystemInfos("*", enumOptions))
                {
                    if (entry is DirectoryInfo sub) { subdirs.Add(sub); continue; }
                    if (entry is FileInfo fi)
                    {
                        long size = SizeOf(fi);
                        folder.Files.Add(new ScannedFile(
                            fi.Name, size, Unix(FileTimeOf(() => fi.LastWriteTimeUtc))));
                        fileCount++; totalBytes += size;
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
            {
                // One locked folder shouldn't cost us the whole report.
                folder.Error = ex.Message;
            }

            // Sorting after the try keeps partial listings from failed folders in natural order
            // too.
            folder.Files.Sort((a, b) => NaturalComparer.Instance.Compare(a.Name, b.Name));
            subdirs.Sort((a, b) => NaturalComparer.Instance.Compare(a.Name, b.Name));
            // Subfolders are enqueued in sorted order, so siblings land in folders in natural
            // order.
            foreach (var sub in subdirs) queue.Enqueue((sub, myIdx));

            // Throttles progress to about one report per 100 ms so large trees don't flood the UI
            // thread.
            if (progress != null && sw.ElapsedMilliseconds >= 100)
            {
                progress.Report(new ScanProgress(folders.Count, fileCount, totalBytes, dir.FullName));
                sw.Restart();
            }
        }

        // Final unthrottled report so the caller always sees the complete totals, even for scans
        // shorter than 100 ms.
        progress?.Report(new ScanProgress(folders.Count, fileCount, totalBytes, root.FullName));

        return new ScanResult { Folders = folders };
    }

    // A volume root has no parent; label it by its full path without a trailing separator.
    private static string RootLabel(DirectoryInfo d) =>
        string.IsNullOrEmpty(d.Name) || d.Parent == null ? d.FullName.TrimEnd('\\', '/') : d.Name;

    // FileInfo.Length throws if the file vanished between enumeration and the Length access.
    private static long SizeOf(FileInfo f)
    {
        // A vanished file counts as zero bytes rather than aborting its folder's listing.
        try { return f.Length; }
        catch (IOException) { return 0; }
    }

    private static DateTime? FileTimeOf(Func<DateTime> read)
    {
        // Any failure reading a timestamp becomes null, which Unix turns into 0.
        try { return read(); }
        catch (Exception) { return null; }
    }

    /// <summary>Unix seconds, or 0 when the filesystem reports nothing usable.</summary>
    /// <remarks>
    /// Dates before 1980 or more than two days in the future are treated as unknown.
    /// </remarks>
    internal static long Unix(DateTime? t)
    {
        if (t is not { } d) return 0;
        // Example: a timestamp in 1601, the empty Windows file time, or one three days ahead both
        // yield 0.
        if (d.Year < 1980 || d > DateTime.UtcNow.AddDays(2)) return 0;
        // SpecifyKind stops a non-UTC Kind from being shifted by the local offset during
        // conversion.
        return new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc)).ToUnixTimeSeconds();
    }
}
