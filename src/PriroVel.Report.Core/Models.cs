/*
 * Holds the inputs and outputs of a report build: ReportOptions bundles header, company, branding
 * and scan settings, FolderScanner reads ScanOptions, reports ScanProgress while walking, and
 * returns folders as a flat list linked by parent index.
 */
using System.Linq;

namespace PriroVel.Report.Core;

/// <summary>Optional report header text.</summary>
public sealed class ReportDetails
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>Company identity.</summary>
public sealed class CompanyInfo
{
    public string Name { get; set; } = string.Empty;
    public string Website { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
}

/// <summary>Logo/icon slots plus the accent theming that rides on them.</summary>
public sealed class Branding
{
    public BrandImage? Logo { get; set; }
    public BrandImage? LogoDark { get; set; }
    public BrandImage? Icon { get; set; }
    public bool HideLogo { get; set; }
    public bool HideIcon { get; set; }
    public string? AccentColor { get; set; }

    /// <summary>
    /// Accepts only '#' plus six hex digits in either case; "#1a2B3c" passes, while "#FFF" and null
    /// fail.
    /// </summary>
    public static bool IsValidColor(string? c) =>
        c is { Length: 7 } && c[0] == '#' && c.Skip(1).All(char.IsAsciiHexDigit);
}

public sealed class ScanOptions
{
    /// <summary>
    /// When false, hidden entries are skipped during enumeration, so hidden folders are never
    /// descended into.
    /// </summary>
    public bool IncludeHidden { get; set; }
    public bool IncludeSystem { get; set; }
}

/// <summary>Single options bag for building a report.</summary>
public sealed class ReportOptions
{
    public required string SourceFolder { get; init; }
    public required string OutputFile { get; init; }
    public ReportDetails Details { get; init; } = new();
    public CompanyInfo Company { get; init; } = new();
    public Branding Branding { get; init; } = new();
    public ScanOptions Scan { get; init; } = new();
    public string? RootLabel { get; init; }
    public string? Password { get; init; }
}

/// <summary>
/// Counts are running totals, reported roughly every 100 ms and once more at the end with the root
/// path.
/// </summary>
public sealed record ScanProgress(long Folders, long Files, long Bytes, string CurrentFolder);

public sealed class ScannedFolder
{
    public required string Name { get; init; }
    /// <summary>
    /// Index of the parent in the scan's folder list, or -1 for the root; a parent always has a
    /// lower index than its children.
    /// </summary>
    public required int Parent { get; init; }
    /// <summary>
    /// Unix seconds; 0 means unreadable, before 1980, or more than two days ahead.
    /// </summary>
    public long Modified { get; init; }
    public List<ScannedFile> Files { get; } = new();
    /// <summary>
    /// Set when listing failed; Files keeps any entries read before the failure.
    /// </summary>
    public string? Error { get; set; }
}

public sealed record ScannedFile(string Name, long Size, long Modified);
