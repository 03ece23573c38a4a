/*
 * Unit tests for the core library: folder scanning and its natural sort, password encryption of
 * reports, image type checks, password and share-message text, and signed update manifests. Each
 * test builds its input in a fresh temp folder or in memory and checks exact results, so the tests
 * pin down orderings, symbol sets and escaping.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PriroVel.Report.Core;
using Xunit;

namespace PriroVel.Report.Tests;

// Records every report on the calling thread, unlike Progress<T>, which posts them later.
internal sealed class Recorder<T> : IProgress<T>
{
    public List<T> Values { get; } = new();
    public void Report(T value) => Values.Add(value);
}

public class FolderScannerTests
{
    [Fact]
    public void Scan_ListsFilesAndFoldersInNaturalOrderWithTheirParents()
    {
        var root = ReportWriterTests.TempFolder();
        Directory.CreateDirectory(Path.Combine(root, "Dir 10"));
        Directory.CreateDirectory(Path.Combine(root, "Dir 2", "Inner"));
        File.WriteAllText(Path.Combine(root, "File 10.txt"), "1234");
        File.WriteAllText(Path.Combine(root, "file 2.txt"), "12");
        var progress = new Recorder<ScanProgress>();

        var scan = FolderScanner.Scan(root, new ScanOptions(), progress);

        // Folders come root first, then the root's subfolders in natural order (Dir 2 before Dir
        // 10), then Inner. Parent holds each folder's index in this list, with -1 for the root.
        Assert.Equal(new[] { new DirectoryInfo(root).Name, "Dir 2", "Dir 10", "Inner" }, scan.Folders.Select(f => f.Name));
        Assert.Equal(new[] { -1, 0, 0, 1 }, scan.Folders.Select(f => f.Parent));
        // Files sort without regard to case, so file 2.txt comes before File 10.txt because 2 is
        // less than 10.
        Assert.Equal(new[] { "file 2.txt", "File 10.txt" }, scan.Folders[0].Files.Select(f => f.Name));
        // The last progress report carries the totals: 4 folders, 2 files, and 6 bytes from the 4
        // and 2 characters written above.
        Assert.Equal(new ScanProgress(4, 2, 6, root), progress.Values[^1]);
    }

    [Fact]
    public void Scan_SkipsHiddenEntriesUnlessAskedFor()
    {
        var root = ReportWriterTests.TempFolder();
        Directory.CreateDirectory(Path.Combine(root, ".hidden-folder"));
        File.WriteAllText(Path.Combine(root, ".hidden"), "x");
        File.WriteAllText(Path.Combine(root, "shown"), "x");

        // These entries are hidden only by their leading dot. By default both are skipped, which
        // leaves just the root folder and the shown file.
        var plain = FolderScanner.Scan(root, new ScanOptions());
        var all = FolderScanner.Scan(root, new ScanOptions { IncludeHidden = true });

        Assert.Equal((1, 1L), (plain.Folders.Count, plain.FileCount));
        Assert.Equal((2, 2L), (all.Folders.Count, all.FileCount));
    }

    [Fact]
    public void Scan_ThrowsForAMissingRootAndOnCancel()
    {
        var root = ReportWriterTests.TempFolder();
        Assert.Throws<DirectoryNotFoundException>(() => FolderScanner.Scan(Path.Combine(root, "missing"), new ScanOptions()));
        Assert.ThrowsAny<OperationCanceledException>(() =>
            FolderScanner.Scan(root, new ScanOptions(), null, new CancellationToken(true)));
    }
}

public class NaturalComparerTests
{
    [Fact]
    public void Compare_OrdersNumbersByValueIgnoringCase()
    {
        var sorted = new List<string?> { "Post 10", "7", "post 2", null, "007", "apple", "Banana", "Post" };
        // List.Sort is not stable. The fixed order of 7 and 007, which have equal value, holds
        // only because the comparer still tells them apart. Null sorts first, and the bare Post
        // comes before post 2.
        sorted.Sort(NaturalComparer.Instance);
        Assert.Equal(new string?[] { null, "7", "007", "apple", "Banana", "Post", "post 2", "Post 10" }, sorted);
    }
}

public class ReportProtectorTests
{
    [Fact]
    public void Encrypt_RoundTripsAndRefusesWrongPasswordsAlteredBytesAndEmptyPasswords()
    {
        var plain = Encoding.UTF8.GetBytes("the payload");
        var sealedData = ReportProtector.Encrypt(plain, "pässword", 1000);

        // The password is encrypted in its precomposed form and decrypted with a combining
        // diaeresis, so both spellings must derive the same key.
        Assert.Equal(plain, ReportProtector.Decrypt(sealedData, "pa\u0308ssword"));
        Assert.ThrowsAny<CryptographicException>(() => ReportProtector.Decrypt(sealedData, "password"));
        var altered = (byte[])sealedData.Data.Clone();
        // Flipping one bit of the ciphertext must make decryption fail rather than return altered
        // plaintext.
        altered[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => ReportProtector.Decrypt(sealedData with { Data = altered }, "pässword"));
        Assert.ThrowsAny<ArgumentException>(() => ReportProtector.Encrypt(plain, ""));
    }
}

public class BrandImageTests
{
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    [Fact]
    public void DetectMime_RecognisesEachTypeByItsBytes()
    {
        Assert.Equal("image/png", BrandImage.DetectMime(Png));
        Assert.Equal("image/jpeg", BrandImage.DetectMime(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }));
        Assert.Equal("image/gif", BrandImage.DetectMime("GIF89a"u8));
        Assert.Equal("image/webp", BrandImage.DetectMime("RIFF\0\0\0\0WEBPVP8 "u8));
        // An XML prolog before the svg element still counts as SVG, while the same prolog before
        // an html root gives null.
        Assert.Equal("image/svg+xml", BrandImage.DetectMime("<?xml version=\"1.0\"?>\n<svg></svg>"u8));
        Assert.Null(BrandImage.DetectMime("<?xml version=\"1.0\"?><html></html>"u8));
    }

    [Fact]
    public void FromFile_RefusesAnHtmlPageNamedPngAndGivesNullForAnEmptyFile()
    {
        var folder = ReportWriterTests.TempFolder();
        var html = Path.Combine(folder, "logo.png");
        File.WriteAllText(html, "<!DOCTYPE html><html></html>");
        var empty = Path.Combine(folder, "empty.png");
        File.WriteAllBytes(empty, Array.Empty<byte>());

        // The type comes from the file's bytes, not its extension, so HTML saved as logo.png
        // throws, while an empty file gives null instead.
        Assert.Throws<InvalidDataException>(() => BrandImage.FromFile(html));
        Assert.Null(BrandImage.FromFile(empty));
    }

    [Fact]
    public void FromBytes_AcceptsExactlyTwoMebibytesAndNoMore()
    {
        var limit = new byte[BrandImage.MaxBytes];
        Png.CopyTo(limit, 0);
        Assert.Equal("image/png", BrandImage.FromBytes(limit)!.MimeType);

        var over = new byte[BrandImage.MaxBytes + 1];
        Png.CopyTo(over, 0);
        Assert.Throws<InvalidDataException>(() => BrandImage.FromBytes(over));
    }
}

public class PasswordGeneratorTests
{
    [Fact]
    public void Generate_JoinsGroupsOfUnambiguousSymbols()
    {
        // The default output is three groups of four joined by hyphens, and Generate(2, 3) gives
        // two groups of three. The allowed set leaves out B, I, L, O, S, Z and the digits 0, 1, 2,
        // 5 and 8.
        Assert.Matches("^[ACDEFGHJKMNPQRTUVWXY34679]{4}(-[ACDEFGHJKMNPQRTUVWXY34679]{4}){2}$", PasswordGenerator.Generate());
        Assert.Matches("^[ACDEFGHJKMNPQRTUVWXY34679]{3}-[ACDEFGHJKMNPQRTUVWXY34679]{3}$", PasswordGenerator.Generate(2, 3));
    }
}

public class ShareMessageTests
{
    [Fact]
    public void ForReport_WordsOneOrManyFilesAndAddsPasswordNoticeAndCompanyOnlyWhenGiven()
    {
        // The title and company are trimmed, a blank company adds no Prepared by line, and a count
        // of one reads as file, not files.
        var plain = ShareMessage.ForReport(" Plans ", 1, "2 KB", "", " ");
        Assert.Contains("“Plans” is attached.", plain);
        Assert.Contains("\n1 file in 2 KB\n", plain);
        Assert.DoesNotContain("encrypted", plain);
        Assert.DoesNotContain("Prepared by", plain);

        // An empty title falls back to a general sentence. A password adds the encrypted notice
        // but never puts the password itself in the message.
        var full = ShareMessage.ForReport("", 1200, "3 MB", "ABCD-EFGH", " Acme ");
        Assert.Contains("This report summarises a folder.", full);
        Assert.Contains("1,200 files in 3 MB", full);
        Assert.Contains("\n\nThe report is encrypted.", full);
        Assert.DoesNotContain("ABCD-EFGH", full);
        Assert.EndsWith("is sent separately.\n\nPrepared by\nAcme", full);
    }

    [Fact]
    public void WhatsAppUrls_EscapeTheText()
    {
        // Text is percent-encoded as UTF-8, so the curly quote becomes three escaped bytes. Space,
        // &, ? and newline are escaped as well.
        Assert.Equal("whatsapp://send?text=a%20b%26c%0A%E2%80%9C", ShareMessage.WhatsAppAppUrl("a b&c\n“"));
        Assert.Equal("https://wa.me/?text=a%20b%26c%3F", ShareMessage.WhatsAppWebUrl("a b&c?"));
    }
}

public class UpdateManifestTests
{
    internal static readonly UpdateManifest Sample = new(
        "9.1.0", "https://updates.example/files/setup.exe", new string('A', 64), 1234, "Fixes.", "2026-05-02");

    [Fact]
    public void ParseVerified_AcceptsAManifestSignedByTheKeyItIsCheckedWith()
    {
        using var key = RSA.Create(3072);
        var manifest = UpdateManifest.ParseVerified(Sample.ToSignedJson(key.ExportRSAPrivateKeyPem()), key.ExportSubjectPublicKeyInfoPem());
        // The sample's uppercase hash comes back lowercased, and every other field comes back
        // unchanged.
        Assert.Equal(Sample with { Sha256 = new string('a', 64) }, manifest);
    }

    [Fact]
    public void ParseVerified_RefusesAChangedFieldAWeakKeyAndAMalformedHash()
    {
        using var key = RSA.Create(3072);
        var json = Sample.ToSignedJson(key.ExportRSAPrivateKeyPem());
        // Changing only the notes text breaks the signature, which shows that this field is
        // covered by it.
        Assert.Null(UpdateManifest.ParseVerified(json.Replace("Fixes.", "Fixes!"), key.ExportSubjectPublicKeyInfoPem()));
        Assert.Equal("The update is not signed by its publisher.", UpdateManifest.LastError);

        // A 2048-bit key is refused even though its signature matches, and LastError gets its own
        // text for that case.
        using var weak = RSA.Create(2048);
        Assert.Null(UpdateManifest.ParseVerified(Sample.ToSignedJson(weak.ExportRSAPrivateKeyPem()), weak.ExportSubjectPublicKeyInfoPem()));
        Assert.Equal("The signing key is not an acceptable RSA key.", UpdateManifest.LastError);

        var badHash = (Sample with { Sha256 = new string('g', 64) }).ToSignedJson(key.ExportRSAPrivateKeyPem());
        Assert.Null(UpdateManifest.ParseVerified(badHash, key.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public void FileSha256_HashesTheFile()
    {
        var file = Path.Combine(ReportWriterTests.TempFolder(), "abc.txt");
        File.WriteAllText(file, "abc");
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", UpdateManifest.FileSha256(file));
    }
}
