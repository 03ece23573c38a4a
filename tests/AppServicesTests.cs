/*
 * Tests the settings store and the update service against real files and a local HTTP server. The
 * settings tests share one settings folder, so each one saves before it loads. The update tests
 * point the manifest URL at a listener that serves whatever bytes sit in the files map. After each
 * check they read UpdateService's static LastCheckFailed and LastCheckNote, which works only
 * because tests do not run in parallel.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using PriroVel.Report.App.Services;
using PriroVel.Report.Core;
using Xunit;

namespace PriroVel.Report.Tests;

public class AppSettingsTests
{
    private static readonly string AppData = ReportWriterTests.TempFolder();

    // AppSettings reads its folder once, under the application-data folder named here.
    static AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);

    [Fact]
    public void SaveThenLoad_KeepsTheSettings()
    {
        new AppSettings { CompanyName = "Acme", AccentColor = "#123456", OpenWhenDone = true, OpenWhenDoneReset = true }.Save();

        var loaded = AppSettings.Load();

        Assert.StartsWith(AppData, AppSettings.Folder);
        Assert.Equal(("Acme", "#123456", true), (loaded.CompanyName, loaded.AccentColor, loaded.OpenWhenDone));
    }

    [Fact]
    public void Load_TurnsOpenWhenDoneOffOnceForAFileSavedWithoutTheResetFlag()
    {
        // Saving with the flag false gives Load a file it has not reset yet. The test expects Load
        // to switch OpenWhenDone off and set the flag true, so the reset does not happen again.
        new AppSettings { OpenWhenDone = true, OpenWhenDoneReset = false }.Save();

        var loaded = AppSettings.Load();

        Assert.False(loaded.OpenWhenDone);
        Assert.True(loaded.OpenWhenDoneReset);
    }

    [Fact]
    public void ToBranding_KeepsOnlyAValidAccentColourAndLoadsTheStoredLogo()
    {
        var logo = Path.Combine(ReportWriterTests.TempFolder(), "logo.svg");
        File.WriteAllText(logo, "<svg xmlns=\"http://www.w3.org/2000/svg\"/>");

        // The accent is padded with spaces to check that it is trimmed. The icon points to a file
        // that does not exist, and the test expects a null Icon for it rather than an exception.
        var branding = new AppSettings { AccentColor = " #A1B2C3 ", LogoFile = logo, IconFile = logo + ".gone" }.ToBranding();

        Assert.Equal("#A1B2C3", branding.AccentColor);
        Assert.Equal("image/svg+xml", branding.Logo!.MimeType);
        Assert.Null(branding.Icon);
        // A colour name such as red is dropped, which leaves the accent null.
        Assert.Null(new AppSettings { AccentColor = "red" }.ToBranding().AccentColor);
    }
}

public sealed class UpdateServiceTests : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, byte[]> files = new();
    private readonly string baseUrl;

    public UpdateServiceTests()
    {
        // Binding to port 0 lets the OS pick a free loopback port, and the probe is stopped so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        baseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, either by Dispose or by a
                // test, and that ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = files.GetValueOrDefault(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body != null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("PRIROVEL_UPDATE_MANIFEST_URL", baseUrl + "latest.json");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PRIROVEL_UPDATE_MANIFEST_URL", null);
        listener.Close();
    }

    [Fact]
    public async Task CheckAsync_RefusesAManifestSignedByAnotherKey()
    {
        // This is a fresh key that UpdateService does not verify with, so the signature must be
        // refused even though the manifest is well formed.
        using var other = RSA.Create(3072);
        files["/latest.json"] = System.Text.Encoding.UTF8.GetBytes(
            UpdateManifestTests.Sample.ToSignedJson(other.ExportRSAPrivateKeyPem()));

        Assert.Null(await UpdateService.CheckAsync());
        Assert.True(UpdateService.LastCheckFailed);
        Assert.StartsWith(Brand.UpdateVerifyFailed, UpdateService.LastCheckNote);
    }

    [Fact]
    public async Task CheckAsync_FailsWithItsNoteWhenTheChannelIsUnreachable()
    {
        // Closing the listener first makes the request fail to connect. The note then starts with
        // the exception's type name followed by the marker.
        listener.Close();

        Assert.Null(await UpdateService.CheckAsync());
        Assert.True(UpdateService.LastCheckFailed);
        Assert.StartsWith(nameof(HttpRequestException) + Brand.UpdateManifestReadFailedMarker, UpdateService.LastCheckNote);
    }

    [Fact]
    public async Task DownloadAsync_ReturnsTheFileWhenItsHashMatches()
    {
        var asset = RandomNumberGenerator.GetBytes(200_000);
        files["/setup.exe"] = asset;
        var manifest = new UpdateManifest("9.1.0", baseUrl + "setup.exe", Convert.ToHexStringLower(SHA256.HashData(asset)),
            asset.Length, "", "");
        var progress = new Recorder<double>();

        var path = await UpdateService.DownloadAsync(manifest, progress, CancellationToken.None);

        Assert.Equal(asset, File.ReadAllBytes(path));
        // Recorder keeps the reports in order on the calling thread, so the last one can be read
        // right after the await.
        Assert.Equal(1.0, progress.Values[^1]);
    }

    [Fact]
    public async Task DownloadAsync_ThrowsAndDeletesTheFileWhenItsHashDiffers()
    {
        files["/setup.exe"] = new byte[] { 1, 2, 3 };
        // Sixty-four zeros cannot be the SHA-256 of the three bytes served, so the check fails.
        // The installer file named after the version must then be gone.
        var manifest = new UpdateManifest("9.2.0", baseUrl + "setup.exe", new string('0', 64), 3, "", "");

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(manifest, new Recorder<double>(), CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "TeltaNex-Update",
            Brand.TempInstallerPrefix + "9.2.0" + Brand.TempInstallerSuffix)));
    }
}
