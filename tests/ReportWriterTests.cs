/*
 * End-to-end tests of report writing. Each test writes an HTML report, cuts the caption JSON and
 * the base64 payload back out of the page, and gunzips the payload to check the folder tree and
 * details inside. One test also decrypts a protected report and compares it with an open one. The
 * assembly attribute below stops parallel runs across every test class, which the shared
 * environment variables and static update state in the other tests depend on.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using PriroVel.Report.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriroVel.Report.Tests;

public class ReportWriterTests
{
    /// <summary>
    /// Gives each caller its own empty folder under the temp path, named by a new GUID so tests
    /// never collide. The folders are not removed afterwards.
    /// </summary>
    internal static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "prirovel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    // The caption and the base64 payload, as the template holds them.
    private static (JsonNode Caption, byte[] Data) Parts(string html)
    {
        // Returns the text after the first start marker, up to the next end marker after it, so
        // both markers must appear in that order.
        static string between(string text, string start, string end)
        {
            var from = text.IndexOf(start, StringComparison.Ordinal) + start.Length;
            return text[from..text.IndexOf(end, from, StringComparison.Ordinal)];
        }
        return (JsonNode.Parse(between(html, "const cap = ", ";\n"))!,
            Convert.FromBase64String(between(html, "const data = \"", "\"")));
    }

    private static JsonElement Gunzip(byte[] data)
    {
        using var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        // Clone detaches the root element from the document, so it stays usable after this method
        // returns.
        return JsonDocument.Parse(gzip).RootElement.Clone();
    }

    private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(e => e.GetString()!).ToArray();

    [Fact]
    public void Generate_WritesAFilledReportWhosePayloadHoldsTheTree()
    {
        var source = TempFolder();
        Directory.CreateDirectory(Path.Combine(source, "Sub"));
        File.WriteAllText(Path.Combine(source, "a.txt"), "hello");
        File.WriteAllText(Path.Combine(source, "Sub", "b.txt"), "abc");
        // The out subfolder does not exist yet, so the writer is expected to create it.
        var output = Path.Combine(TempFolder(), "out", "report.html");

        var result = ReportWriter.Generate(new ReportOptions
        {
            SourceFolder = source,
            OutputFile = output,
            Details = new ReportDetails { Title = "My <Title>", Description = "About it" },
            Company = new CompanyInfo { Name = "Acme", Email = "a@acme.test" },
            Branding = new Branding { AccentColor = "#A1B2C3" },
        });

        // Two folders and two files of 5 and 3 bytes (hello and abc) give 8 bytes in all.
        Assert.Equal((2L, 2L, 8L, false), (result.Folders, result.Files, result.Bytes, result.Protected));
        var html = File.ReadAllText(output);
        Assert.DoesNotContain("__DCL_", html);
        // The title is HTML-escaped in the page, and no template marker text is left unreplaced.
        Assert.Contains("<title>My &lt;Title&gt;</title>", html);
        var (caption, data) = Parts(html);
        Assert.Equal("#a1b2c3", (string?)caption["br"]!["ac"]);
        Assert.Equal("a@acme.test", (string?)caption["co"]!["m"]);

        var payload = Gunzip(data);
        Assert.Equal(ReportPayload.FormatVersion, payload.GetProperty("v").GetInt32());
        var folders = payload.GetProperty("d");
        Assert.Equal(new[] { new DirectoryInfo(source).Name, "Sub" }, Strings(folders.GetProperty("n")));
        // The payload holds parallel arrays per folder and per file, with parent indices as in the
        // scan: -1 for the root and 0 for Sub.
        Assert.Equal(new[] { -1, 0 }, folders.GetProperty("p").EnumerateArray().Select(e => e.GetInt32()));
        var files = payload.GetProperty("f");
        Assert.Equal(new[] { "a.txt", "b.txt" }, Strings(files.GetProperty("n")));
        Assert.Equal(new[] { 5L, 3L }, files.GetProperty("s").EnumerateArray().Select(e => e.GetInt64()));
        Assert.Equal("About it", payload.GetProperty("n").GetProperty("o").GetString());
    }

    [Fact]
    public void Write_ProtectedReportDecryptsToTheSamePayloadOnlyWithItsPassword()
    {
        var folder = TempFolder();
        // Both reports use the same timestamp so their payloads can be compared byte for byte.
        var generated = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // SourceFolder stays empty because Write takes a scan that is already built rather than
        // scanning.
        ReportOptions options(string name, string? password) => new()
        {
            SourceFolder = "",
            OutputFile = Path.Combine(folder, name),
            Details = SampleData.Details,
            Password = password,
        };

        ReportWriter.Write(SampleData.Build(), options("open.html", null), generated);
        var result = ReportWriter.Write(SampleData.Build(), options("locked.html", "correct horse"), generated);

        Assert.True(result.Protected);
        var html = File.ReadAllText(Path.Combine(folder, "locked.html"));
        Assert.Contains($"cap.pw.a !== '{ReportProtector.Algorithm}'", html);
        var (caption, data) = Parts(html);
        var pw = caption["pw"]!;
        Assert.Equal(ReportProtector.Algorithm, (string?)pw["a"]);
        // Rebuilds the Sealed record from the page. The ciphertext is the payload, and the other
        // values come from the caption's pw object.
        var sealedData = new ReportProtector.Sealed(data, Convert.FromBase64String((string)pw["s"]!),
            Convert.FromBase64String((string)pw["n"]!), (int)pw["i"]!);
        var plain = ReportProtector.Decrypt(sealedData, "correct horse");
        // Decrypting gives exactly the gzip bytes of the open report, so protection wraps the same
        // payload.
        Assert.Equal(Parts(File.ReadAllText(Path.Combine(folder, "open.html"))).Data, plain);
        Assert.ThrowsAny<CryptographicException>(() => ReportProtector.Decrypt(sealedData, "wrong horse"));
    }

    [Fact]
    public void Generate_RefusesABlankTitleBeforeAnyScan()
    {
        // The source folder is missing, so an ArgumentException, rather than a missing-directory
        // error, shows the blank title is caught before any scan.
        var options = new ReportOptions
        {
            SourceFolder = Path.Combine(TempFolder(), "missing"),
            OutputFile = Path.Combine(TempFolder(), "r.html"),
            Details = new ReportDetails { Title = "  " },
        };
        Assert.Throws<ArgumentException>(() => ReportWriter.Generate(options));
    }

    [Fact]
    public void Write_RendersTheSampleData()
    {
        var output = Path.Combine(TempFolder(), "sample.html");
        var scan = SampleData.Build();

        var result = ReportWriter.Write(scan, new ReportOptions
        {
            SourceFolder = "",
            OutputFile = output,
            Details = SampleData.Details,
        }, DateTimeOffset.Now);

        // The result counts must equal those of the scan passed in, and every file must appear in
        // the payload.
        Assert.Equal((scan.Folders.Count, scan.FileCount, scan.TotalBytes), (result.Folders, result.Files, result.Bytes));
        var payload = Gunzip(Parts(File.ReadAllText(output)).Data);
        Assert.Equal("Sample Data Library", payload.GetProperty("n").GetProperty("t").GetString());
        Assert.Equal("Accounting", payload.GetProperty("r").GetString());
        Assert.Equal(scan.FileCount, payload.GetProperty("f").GetProperty("n").GetArrayLength());
    }
}
