namespace PriroVel.Report.Core;

/// <summary>
/// Logo/icon payload decoupled from whatever caller produced the bytes.
/// </summary>
/// <param name="Data">Raw image bytes.</param>
/// <param name="MimeType">e.g. <c>image/png</c> - the only mime written into <c>data:</c> URIs.</param>
public sealed record BrandImage(byte[] Data, string MimeType)
{
    /// <summary>Hard cap on decoded logo size, checked before the ~33% base64 inflation.</summary>
    public const int MaxBytes = 2 * 1024 * 1024;

    public static BrandImage? FromFile(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Unlike FromBytes, an unrecognised type throws; a zero-length file still returns null.
        if (bytes.Length == 0) return null;
        return FromBytes(bytes) ?? throw new InvalidDataException(
            $"{Path.GetFileName(path)} isn't a recognised PNG, JPEG, GIF, WebP or SVG image.");
    }

    /// <summary>Returns null for empty input; throws for oversize input.</summary>
    public static BrandImage? FromBytes(byte[] data)
    {
        if (data.Length == 0) return null;
        // Example: a 3 MB file throws, while exactly 2,097,152 bytes is accepted.
        if (data.Length > MaxBytes)
            throw new InvalidDataException(
                $"Image is too large; the limit is {MaxBytes / 1024 / 1024} MB.");
        // Recognised by content only; the result never depends on a file extension.
        return DetectMime(data) is { } mime ? new BrandImage(data, mime) : null;
    }

    /// <summary>Magic-byte sniff, never the filename - a .png that is actually an HTML page must be refused.</summary>
    public static string? DetectMime(ReadOnlySpan<byte> d)
    {
        if (d.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 })) return "image/png";
        if (d.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return "image/jpeg";
        if (d.StartsWith("GIF8"u8)) return "image/gif";
        // The length check guards the slice at offsets 8 to 11, which needs at least 12 bytes.
        if (d.Length > 12 && d.StartsWith("RIFF"u8) && d.Slice(8, 4).SequenceEqual("WEBP"u8))
            return "image/webp";
        // SVG has no magic bytes; look for an <svg tag within the first KB.
        var head = System.Text.Encoding.UTF8.GetString(d[..Math.Min(d.Length, 1024)])
            .TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        // A leading <?xml alone isn't enough; an svg tag must also appear in the first kilobyte.
        if ((head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
             || head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
            && head.Contains("<svg", StringComparison.OrdinalIgnoreCase))
            return "image/svg+xml";
        return null;
    }

    /// <summary>
    /// The string is roughly a third larger than Data because of base64.
    /// </summary>
    public string ToDataUri() => $"data:{MimeType};base64,{Convert.ToBase64String(Data)}";
}
