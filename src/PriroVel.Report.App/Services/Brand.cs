namespace PriroVel.Report.App.Services;

/// <summary>The update channel's texts and names that UpdateService reads.</summary>
public static class Brand
{
    // Followed by UpdateManifest.LastError.
    public const string UpdateVerifyFailed = "The update manifest could not be verified: ";

    // On the host of UpdateService.DefaultManifestUrl; a default-channel asset URL must begin with it.
    public const string UpdateTrustedAssetBase = "https://updates.example/";

    // Around the manifest's version, followed by the running version.
    public const string UpdateManifestReadPrefix = "Manifest read: version ";
    public const string UpdateManifestReadSuffix = ", running ";

    // Between the exception's type name and its message.
    public const string UpdateManifestReadFailedMarker = " while reading the manifest: ";

    // Around the version in the downloaded installer's file name.
    public const string TempInstallerPrefix = "FolderSnapshot-Setup-";
    public const string TempInstallerSuffix = ".exe";

    public const string UpdateHashMismatch =
        "The downloaded update does not match its published SHA-256 and was deleted.";

    public const string InstallerSilentArgs = "/SILENT";
}
