/*
 * Turns a folder scan into one self-contained HTML report. Generate scans the folder and calls
 * Write, which compresses and optionally encrypts the data, chooses logo and icon images, and
 * packs display settings into a JSON caption. The embedded template is split at its data marker,
 * both halves get their placeholders filled, and the payload is streamed as base64 between them
 * into a temporary file that then replaces the output.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PriroVel.Report.Core;

/// <summary>
/// Generates the standalone report: reads Template.html, injects the branding and the compressed
/// snapshot, and saves the result.
/// </summary>
public static class ReportWriter
{
    /// <summary>Marker replaced inside the template with the compressed, base64-encoded data.</summary>
    private const string PayloadMarker = "__DCL_DATA__";

    /// <summary>A neutral shield, used when a report has no icon of its own.</summary>
    private const string FallbackShieldUri =
        "data:image/svg+xml;base64," +
        "PHN2ZyB4bWxucz0iaHR0cDovL3d3dy53My5vcmcvMjAwMC9zdmciIHZpZXdCb3g9IjAgMCA2NCA2NCI+" +
        "PHJlY3Qgd2lkdGg9IjY0IiBoZWlnaHQ9IjY0IiByeD0iMTQiIGZpbGw9IiMxYTFhM2YiLz48cGF0aCBk" +
        "PSJNMTQgMjJhNCA0IDAgMCAxIDQtNGg4bDQgNWgxNmE0IDQgMCAwIDEgNCA0djE1YTQgNCAwIDAgMS00" +
        "IDRIMThhNCA0IDAgMCAxLTQtNHoiIGZpbGw9IiNmZmM3MDAiLz48L3N2Zz4=";

    /// <summary>
    /// Checks the title before the possibly long scan, and checks cancellation again after it, so
    /// no file is written once the run is cancelled.
    /// </summary>
    public static ReportResult Generate(
        ReportOptions options,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancel = default)
    {
        if (string.IsNullOrWhiteSpace(options.Details.Title))
            throw new ArgumentException("A report title is required.");

        var scan = FolderScanner.Scan(options.SourceFolder, options.Scan, progress, cancel);
        cancel.ThrowIfCancellationRequested();
        return Write(scan, options, DateTimeOffset.Now);
    }

    /// <summary>Renders already-captured data into the report file.</summary>
    public static ReportResult Write(ScanResult scan, ReportOptions options, DateTimeOffset generated)
    {
        // An explicit label wins, trimmed; otherwise the first folder's name is used, so Folders
        // must not be empty here.
        var root = string.IsNullOrWhiteSpace(options.RootLabel) ? scan.Folders[0].Name : options.RootLabel.Trim();
        var payload = ReportPayload.BuildCompressed(scan, options.Details, root, generated);

        JsonObject? password = null;
        // A password made only of spaces still counts as set and encrypts the report.
        var locked = !string.IsNullOrEmpty(options.Password);
        if (locked)
        {
            // The encrypted bytes replace the compressed payload, and the iterations, salt and
            // nonce they were sealed with go into the caption.
            var sealedData = ReportProtector.Encrypt(payload, options.Password!, ReportProtector.Iterations);
            payload = sealedData.Data;
            password = new JsonObject
            {
                ["a"] = ReportProtector.Algorithm,
                ["i"] = sealedData.Iterations,
                ["s"] = Convert.ToBase64String(sealedData.Salt),
                ["n"] = Convert.ToBase64String(sealedData.Nonce),
            };
        }

        var brand = options.Branding;
        var title = options.Details.Title.Trim();

        // presetCompany matters only when no logo is supplied: it picks the embedded images over
        // the plain default look.
        var company = normalize(options.Company, out var presetCompany);
        var darkFromLogo = false;
        var iconFromLogo = false;
        var defaultLook = false;
        string logoLight, logoDark, builtIcon, favicon;
        // Hiding the logo overrides every other choice; the logo-less branches use the branding
        // icon, or the fallback shield, as both icon and favicon.
        if (brand.HideLogo)
        {
            logoLight = logoDark = "";
            defaultLook = true;
            var shield = brand.Icon?.ToDataUri() ?? FallbackShieldUri;
            favicon = shield;
            builtIcon = shield;
        }
        else if (brand.Logo is null && !presetCompany)
        {
            logoLight = logoDark = "";
            defaultLook = true;
            var shield = brand.Icon?.ToDataUri() ?? FallbackShieldUri;
            favicon = shield;
            builtIcon = shield;
        }
        else if (brand.Logo is null)
        {
            // A supplied dark logo or icon still takes precedence over the embedded images.
            logoLight = dataUri("Prirovel-#232332.svg", "image/svg+xml");
            logoDark = brand.LogoDark?.ToDataUri() ?? dataUri("Prirovel-#ffffff.svg", "image/svg+xml");
            builtIcon = brand.Icon?.ToDataUri() ?? dataUri("Prirovel-#ffc700.svg", "image/svg+xml");
            favicon = brand.Icon?.ToDataUri() ?? dataUri("Prirovel-#232332.png", "image/png");
        }
        else
        {
            // A supplied logo stands in for a missing dark logo and a missing icon, and the two
            // flags record that substitution.
            logoLight = brand.Logo.ToDataUri();
            logoDark = brand.LogoDark?.ToDataUri() ?? logoLight;
            darkFromLogo = brand.LogoDark is null;
            builtIcon = brand.Icon?.ToDataUri() ?? logoLight;
            favicon = builtIcon;
            iconFromLogo = brand.Icon is null;
        }

        // Runs after every branch, so it overrides whichever icon was chosen, leaving the favicon
        // as an empty data URI.
        if (brand.HideIcon)
        {
            builtIcon = "";
            favicon = "data:,";
        }

        // The accent colour is lowercased when it is valid and null otherwise; pw stays null for
        // an unlocked report.
        var caption = new JsonObject
        {
            ["v"] = ReportPayload.FormatVersion,
            ["p"] = locked,
            ["g"] = generated.ToUnixTimeSeconds(),
            ["ti"] = title,
            ["co"] = new JsonObject
            {
                ["n"] = company.Name,
                ["w"] = company.Website,
                ["ph"] = company.Phone,
                ["m"] = company.Email,
            },
            ["br"] = new JsonObject
            {
                ["lb"] = darkFromLogo,
                ["lbd"] = iconFromLogo,
                ["ib"] = defaultLook,
                ["no"] = brand.HideIcon,
                ["ac"] = Branding.IsValidColor(brand.AccentColor) ? brand.AccentColor!.ToLowerInvariant() : null,
            },
            ["pw"] = password,
        };
        var captionJson = caption.ToJsonString();

        var template = embeddedText("Template.html");
        // Only the first occurrence of the marker splits the template; without one, nothing is
        // written.
        var marker = template.IndexOf(PayloadMarker, StringComparison.Ordinal);
        if (marker < 0)
            throw new InvalidOperationException("The report template is missing its data marker.");

        // The title and company name are entity-encoded; the other values are inserted as they are.
        string fill(string part) => new StringBuilder(part)
            .Replace("__DCL_TI__", WebUtility.HtmlEncode(title))
            .Replace("__DCL_CO__", WebUtility.HtmlEncode(company.Name))
            .Replace("__DCL_IC16__", favicon)
            .Replace("__DCL_IC__", builtIcon)
            .Replace("__DCL_LG__", logoLight)
            .Replace("__DCL_LGD__", logoDark)
            .Replace("__DCL_CAP__", captionJson).ToString();

        // Filling the two halves separately keeps the large payload out of the StringBuilder
        // replacements.
        var before = fill(template.Substring(0, marker));
        var after = fill(template.Substring(marker + PayloadMarker.Length));

        // Resolving the full path gives a directory even for a bare relative file name.
        var folder = Path.GetDirectoryName(Path.GetFullPath(options.OutputFile));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

        // Written next to the target and moved into place only once complete,
        // so an interrupted write never replaces a good report.
        var temporary = options.OutputFile + ".part";
        // UTF-8 without a byte order mark.
        using (var stream = new StreamWriter(temporary, false, new UTF8Encoding(false)))
        {
            stream.Write(before);
            inBase64(stream, payload);
            stream.Write(after);
        }
        // Replaces any report already at the output path.
        File.Move(temporary, options.OutputFile, true);

        // The size is read back from the finished file, so the template and images are counted
        // with the payload.
        return new ReportResult(
            options.OutputFile,
            scan.Folders.Count,
            scan.FileCount,
            scan.TotalBytes,
            scan.FailedFolders.Count(),
            new FileInfo(options.OutputFile).Length,
            locked);
    }

    /// <summary>Cleans the company details, reporting whether they name the preset company.</summary>
    internal static CompanyInfo normalize(CompanyInfo given, out bool isPreset)
    {
        // A default CompanyInfo supplies the preset details; names are compared trimmed and
        // ignoring case.
        var presets = new CompanyInfo();
        isPreset = string.Equals(given.Name.Trim(), presets.Name, StringComparison.OrdinalIgnoreCase);

        return new CompanyInfo
        {
            Name = given.Name.Trim(),
            Phone = clean(given.Phone, presets.Phone, isPreset),
            Email = clean(given.Email, presets.Email, isPreset),
            Website = clean(given.Website, presets.Website, isPreset),
        };
    }

    /// <summary>Writes the payload in pieces so that even a very large,
    /// highly detailed scan never has to exist as one giant string in memory.</summary>
    private static void inBase64(TextWriter writer, byte[] data)
    {
        // 196608 is 3 × 65536, so each full chunk encodes to 262144 base64 characters with no '='
        // padding, and the pieces join into one valid string.
        const int chunk = 196608;
        for (var offset = 0; offset < data.Length; offset += chunk)
        {
            // The last chunk takes only the remaining bytes; an empty payload writes nothing.
            writer.Write(Convert.ToBase64String(data, offset, Math.Min(chunk, data.Length - offset)));
        }
    }

    /// <summary>Reads an embedded text resource as UTF-8.</summary>
    private static string embeddedText(string name) =>
        Encoding.UTF8.GetString(embedded(name));

    private static string dataUri(string name, string mime) =>
        "data:" + mime + ";base64," + Convert.ToBase64String(embedded(name));

    /// <summary>
    /// Throws when the resource is absent, which stops the report before the output file is
    /// created.
    /// </summary>
    private static byte[] embedded(string name)
    {
        // Resources are looked up as namespace plus file name, for example
        // "PriroVel.Report.Core.Template.html".
        using var stream = typeof(ReportWriter).Assembly.GetManifestResourceStream(
            typeof(ReportWriter).Namespace + "." + name)
            ?? throw new InvalidOperationException("Missing embedded resource: " + name + ".");
        // Copies the whole resource into memory and returns it as one array.
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>A company field, blanked when it only repeats the preset company's
    /// own detail for a different company.</summary>
    private static string clean(string sent, string preset, bool isPreset)
    {
        // For any other company, a field equal to the preset's value is blanked; the preset
        // company keeps every field, trimmed.
        if (!isPreset && string.Equals(sent.Trim(), preset, StringComparison.OrdinalIgnoreCase))
            return "";
        return sent.Trim();
    }
}
