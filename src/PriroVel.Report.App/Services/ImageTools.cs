/*
 * Checks an image chosen by the user, reduces it if needed and stores it under a slot name in the
 * branding folder. One detected format is stored byte for byte. Other formats are decoded, scaled
 * to fit the given box and re-encoded when required, then checked against BrandImage.MaxBytes.
 * Preview loads a stored file for WPF display.
 */
using System.IO;
using System.Windows.Media.Imaging;
using App.Resources;
using PriroVel.Report.Core;

namespace PriroVel.Report.App.Services;

public static class ImageTools
{
    /// <summary>
    /// Store an image under a slot name and return the stored path. One format is kept
    /// as is; the others are decoded through WPF and, when too large or of one particular
    /// format, scaled down and saved as PNG. Unrecognised or oversized images are rejected.
    /// </summary>
    public static string StoreBrandImage(string source, string slot, int maxWidth, int maxHeight)
    {
        var bytes = File.ReadAllBytes(source);
        // A 20 MiB cap applies before any decoding, so huge files are rejected cheaply.
        if (bytes.Length > 20 * 1024 * 1024)
            throw new InvalidDataException(StringTable.GetText16());

        var mime = BrandImage.DetectMime(bytes) ?? throw new InvalidDataException(
            StringTable.GetText17());

        string ext;
        if (mime == StringTable.GetText18())
        {
            ext = StringTable.GetText19();
        }
        else
        {
            var frame = BitmapDecoder.Create(new MemoryStream(bytes),
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            // Scale fits the image inside the box without enlarging it: 800×300 into 400×200 gives
            // min(0.5, 0.667) = 0.5, and a 100×50 image stays at 1.
            var scale = Math.Min(1.0, Math.Min((double)maxWidth / frame.PixelWidth,
                                               (double)maxHeight / frame.PixelHeight));
            // Re-encoding happens when the image must shrink, when its bytes exceed the limit, or
            // when it is the one format that is always converted.
            if (scale < 1 || bytes.Length > BrandImage.MaxBytes || mime == StringTable.GetText20())
            {
                BitmapSource img = scale < 1
                    ? new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale))
                    : frame;
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(img));
                using var ms = new MemoryStream();
                png.Save(ms);
                bytes = ms.ToArray();
                ext = StringTable.GetText21();
            }
            else ext = mime == StringTable.GetText22() ? StringTable.GetText21()
                     : mime == StringTable.GetText23() ? StringTable.GetText25()
                     : mime == StringTable.GetText24() ? StringTable.GetText26()
                     : StringTable.GetText27();
        }
        // Rechecked after re-encoding, since a PNG can still exceed the limit.
        if (bytes.Length > BrandImage.MaxBytes) throw new InvalidDataException(
            StringTable.GetText28());

        Directory.CreateDirectory(AppSettings.BrandingFolder);
        // Deletes every earlier file for this slot, so a new image with a different extension
        // leaves no stale copy behind.
        foreach (var old in Directory.EnumerateFiles(AppSettings.BrandingFolder, slot + StringTable.GetText29()))
            File.Delete(old);
        var dest = Path.Combine(AppSettings.BrandingFolder, slot + ext);
        File.WriteAllBytes(dest, bytes);
        return dest;
    }

    /// <summary>A WPF image source for previewing a stored logo, or null.</summary>
    public static System.Windows.Media.ImageSource Preview(string path)
    {
        // Files of the format stored as is are not previewed and return null.
        if (string.IsNullOrEmpty(path) || !File.Exists(path) || path.EndsWith(StringTable.GetText19(), StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad with IgnoreImageCache reads the file fully and releases it, so a replaced
            // image at the same path shows its new content; Freeze lets the result cross threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(path);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch (Exception) { return null; }
    }
}
