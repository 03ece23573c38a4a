using System.Diagnostics;
using PriroVel.Report.Core;

namespace PriroVel.Report.App.Services;

/// <summary>
/// Verified-manifest update flow: fetch the manifest, return the target version when it is newer
/// than the running one, then download that version's asset, check its SHA-256, and hand it
/// to the installer.
/// The manifest is parsed via UpdateManifest.ParseVerified; a manifest that fails verification is
/// refused and the reason is kept in LastCheckNote.
/// </summary>
public static class UpdateService
{
    // The app's own update channel. The manifest names the latest version, size, sha256 and the
    // asset url for this platform package.
    public const string DefaultManifestUrl =
        "https://updates.example/api/v1/software/manifest/folder-snapshot/latest.json";

    // test seam only: PRIROVEL_UPDATE_MANIFEST_URL overrides the channel; unset in production.
    private static string ManifestUrl() =>
        Environment.GetEnvironmentVariable("PRIROVEL_UPDATE_MANIFEST_URL") is { Length: > 0 } o
            ? o : DefaultManifestUrl;

    // outcome of the LAST check: the version read, or why it failed.
    public static string LastCheckNote { get; private set; } = "";

    // whether the last check was a hard FAILURE (transport / manifest invalid) rather than a
    // successful result.
    public static bool LastCheckFailed { get; private set; }

    // shared client — bounded timeout + a user agent naming the app and its version.
    private static readonly HttpClient Http = MakeClient();

    private static HttpClient MakeClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TeltaNex/" + AppInfo.Version);
        return client;
    }

    // Fetch and parse the channel manifest. Transport or parse failure is non-fatal: just no
    // update available, with the reason in LastCheckNote. Returns the manifest only when it names
    // a newer version. 15 s bounds the check itself.
    public static async Task<UpdateManifest?> CheckAsync(CancellationToken cancel = default)
    {
        try
        {
            using var jcts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // The linked source keeps the caller's token working while adding the 15 s limit; the
            // client's 10 minute timeout is sized for the download instead.
            jcts.CancelAfter(TimeSpan.FromSeconds(15)); // the check itself, not the download
            string json = await Http.GetStringAsync(ManifestUrl() + "?platform=win-x64&appVersion=" + AppInfo.Version, jcts.Token);
            var manifest = UpdateManifest.ParseVerified(json, UpdateManifest.PublicKeyPem);
            if (manifest is null)
            {
                LastCheckNote = Brand.UpdateVerifyFailed + UpdateManifest.LastError;
                LastCheckFailed = true;
                return null;
            }
            // The asset-host check applies only on the default channel, so an overriding manifest
            // URL may name any asset host; the manifest signature is still checked either way.
            if (ManifestUrl() == DefaultManifestUrl && !manifest.Url.StartsWith(Brand.UpdateTrustedAssetBase, StringComparison.OrdinalIgnoreCase))
            {
                LastCheckNote = "TeltaNex channel manifest URL is not a trusted Pelverio platform asset URL.";
                LastCheckFailed = true;
                return null;
            }
            LastCheckNote = Brand.UpdateManifestReadPrefix + manifest.Version + Brand.UpdateManifestReadSuffix + AppInfo.Version;
            LastCheckFailed = false;
            // A manifest that verifies but is not newer still counts as a successful check, so
            // LastCheckFailed stays false while null is returned.
            return manifest.ParsedVersion > Version.Parse(AppInfo.Version) ? manifest : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                      or OperationCanceledException or FormatException or ArgumentException)
        {
            // Only transport, timeout, cancellation and parse errors are caught; any other
            // exception type reaches the caller with LastCheckNote unchanged.
            LastCheckNote = ex.GetType().Name + Brand.UpdateManifestReadFailedMarker + ex.Message;
            LastCheckFailed = true;
            return null;
        }
    }

    // Download the asset to a temp file, streaming it (large assets never buffer in memory),
    // and check its SHA-256 against the manifest before handing the path back.
    // Throws InvalidDataException on a mismatch — the caller must not run a file that failed.
    public static async Task<string> DownloadAsync(
        UpdateManifest m, IProgress<double> progress, CancellationToken cancel)
    {
        string dir = Path.Combine(Path.GetTempPath(), "TeltaNex-Update");
        Directory.CreateDirectory(dir);
        // The file name includes the version, so a retry of the same version overwrites the
        // earlier download through File.Create.
        string dest = Path.Combine(dir, Brand.TempInstallerPrefix + m.Version + Brand.TempInstallerSuffix);

        using var resp = await Http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, cancel);
        resp.EnsureSuccessStatusCode();
        await using (var src = await resp.Content.ReadAsStreamAsync(cancel))
        await using (var dst = File.Create(dest))
        {
            byte[] buf = new byte[81920];
            long total = 0;
            int read;
            while ((read = await src.ReadAsync(buf, cancel)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, read), cancel);
                total += read;
                // A manifest size of zero or less skips progress reports rather than divide by
                // zero; Math.Min caps the fraction at 1.0 when more bytes arrive than the manifest
                // names.
                if (m.Size > 0) progress.Report(Math.Min(1.0, (double)total / m.Size));
            }
        }

        // The hash is read from the file on disk after both streams are closed, so every written
        // byte is flushed before hashing. A mismatched file is deleted before throwing, so no
        // unverified installer stays in the temp folder.
        if (!string.Equals(UpdateManifest.FileSha256(dest), m.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(dest);
            throw new InvalidDataException(Brand.UpdateHashMismatch);
        }
        return dest;
    }

    // Hand the downloaded installer to the OS with the installer arguments.
    public static void RunInstaller(string path)
    {
        // UseShellExecute lets the OS open the file by its type and allows elevation prompts.
        Process.Start(new ProcessStartInfo(path, Brand.InstallerSilentArgs) { UseShellExecute = true });
    }
}
