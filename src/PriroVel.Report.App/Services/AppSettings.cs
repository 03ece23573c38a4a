/*
 * Loads, migrates and saves per-user settings and company branding as indented JSON in a per-user
 * folder. Load runs MigrateLegacy first, so the first run after a folder rename copies the old
 * files and rewrites the stored paths before anything is read. It then clears stale output-folder
 * values and resets OpenWhenDone once. Any failure in loading gives defaults instead of an
 * exception. ToCompany and ToBranding turn the stored strings and image paths into the values the
 * renderer uses.
 */
using System.IO;
using System.Text.Json;
using App.Resources;
using PriroVel.Report.Core;

namespace PriroVel.Report.App.Services;

/// <summary>Per-user settings and company branding, stored as JSON in the application data folder.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Searched in this order during migration; the first folder that holds a settings file wins.
    /// </summary>
    private static readonly string[] LegacyFolders =
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetText8()),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetText15()),
    };

    private static readonly JsonSerializerOptions JsonOptions =
        new JsonSerializerOptions { WriteIndented = true };

    /// <summary>
    /// Each default builds a fresh CompanyInfo, so an empty settings object starts with the
    /// renderer's own company defaults.
    /// </summary>
    public string CompanyName { get; set; } = new CompanyInfo().Name;
    public string CompanyPhone { get; set; } = new CompanyInfo().Phone;
    public string CompanyEmail { get; set; } = new CompanyInfo().Email;
    public string CompanyWebsite { get; set; } = new CompanyInfo().Website;
    public string AccentColor { get; set; } = StringTable.GetText5();

    /// <summary>Path of the stored logo image.</summary>
    public string LogoFile { get; set; } = null;
    /// <summary>Optional logo for dark themes.</summary>
    public string LogoDarkFile { get; set; } = null;
    /// <summary>Path of the stored company icon.</summary>
    public string IconFile { get; set; } = null;
    public bool HideLogo { get; set; }
    public bool HideIcon { get; set; }

    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        StringTable.GetText14(),
        StringTable.GetText2());

    /// <summary>
    /// Used only by Load, to spot settings that still hold the earlier default output folder.
    /// </summary>
    private static string OldDefaultOutputFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringTable.GetText8());

    /// <summary>Folder holding the stored brand images.</summary>
    public static string BrandingFolder => Path.Combine(Folder, StringTable.GetText9());

    public string OutputFolder { get; set; } = DefaultOutputFolder;

    public static string DefaultOutputFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringTable.GetText2());

    public bool OpenWhenDone { get; set; } = false;
    public bool OpenWhenDoneReset { get; set; }
    public bool IncludeHidden { get; set; } = false;
    public bool IncludeSystem { get; set; } = false;
    public bool WhiteLabelTipSeen { get; set; } = false;
    public DateTime? LastUpdateCheck { get; set; }
    public DateTime? DonateCardHiddenUntil { get; set; }

    private static string SettingsFile => Path.Combine(Folder, StringTable.GetText10());

    public static AppSettings Load()
    {
        MigrateLegacy();
        // Removes a leftover file from the settings folder on each load; a missing or locked file
        // is ignored.
        try { File.Delete(Path.Combine(Folder, StringTable.GetText11())); } catch (Exception) { }
        try
        {
            if (File.Exists(SettingsFile))
            {
                // A JSON null yields a default object. If the stored OutputFolder is null, TrimEnd
                // throws and the catch below returns fresh defaults.
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new AppSettings();
                var mydocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // Trailing slashes are trimmed, so a stored "C:\Docs\" matches a Documents folder
                // of "C:\Docs". A match on Documents itself or the old default folder is replaced
                // by DefaultOutputFolder.
                if (string.Equals(loaded.OutputFolder.TrimEnd('\\', '/'),
                        mydocs.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(loaded.OutputFolder.TrimEnd('\\', '/'),
                        OldDefaultOutputFolder, StringComparison.OrdinalIgnoreCase))
                    loaded.OutputFolder = DefaultOutputFolder;
                // Turns OpenWhenDone off once for files written before the reset flag existed.
                // Setting the flag afterwards keeps later loads from undoing the user's choice,
                // but it is only persisted when Save runs.
                if (!loaded.OpenWhenDoneReset) loaded.OpenWhenDone = false;
                loaded.OpenWhenDoneReset = true;
                return loaded;
            }
        }
        catch (Exception) { }
        // New settings are marked as already reset, so the one-time OpenWhenDone reset never
        // applies to them.
        return new AppSettings { OpenWhenDoneReset = true };
    }

    /// <summary>One-time move of settings and branding from the earlier folder names.</summary>
    private static void MigrateLegacy()
    {
        if (File.Exists(SettingsFile)) return;                       // already migrated
        // Migration needs an existing settings file in a legacy folder; without one there is
        // nothing to move.
        var old = LegacyFolders.FirstOrDefault(f => File.Exists(Path.Combine(f, StringTable.GetText10())));
        if (old is null) return;
        try
        {
            // Copies recursively and keeps each file's path relative to the old folder. File.Copy
            // does not overwrite, so an existing target throws and the catch ends the migration.
            foreach (var file in Directory.EnumerateFiles(old, StringTable.GetText12(), SearchOption.AllDirectories))
            {
                var dest = Path.Combine(Folder, Path.GetRelativePath(old, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest, false);
            }
            // Every stored path pointed at the old folder. Move them over before the first Save().
            File.WriteAllText(SettingsFile, File.ReadAllText(SettingsFile)
                .Replace(JsonSerializer.Serialize(old).Trim('"'), JsonSerializer.Serialize(Folder).Trim('"')));
        }
        catch (Exception) { }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // The JSON is written to a sibling temporary file first and only then moved over the
            // real one.
            var tmp = SettingsFile + StringTable.GetText13();
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(tmp, SettingsFile, overwrite: true);           // atomic, so a crash never leaves half a file
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Deep copy through a JSON round trip, so editing the clone never changes this instance.
    /// </summary>
    public AppSettings Clone() => JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this));

    /// <summary>
    /// Copies only company and branding fields; the output folder, option flags and dates stay as
    /// they are.
    /// </summary>
    public void CopyBrandingFrom(AppSettings o)
    {
        CompanyName = o.CompanyName; CompanyPhone = o.CompanyPhone;
        CompanyEmail = o.CompanyEmail; CompanyWebsite = o.CompanyWebsite;
        AccentColor = o.AccentColor;
        LogoFile = o.LogoFile; LogoDarkFile = o.LogoDarkFile; IconFile = o.IconFile;
        HideLogo = o.HideLogo; HideIcon = o.HideIcon;
    }

    /// <summary>The company details lowered into what the renderer consumes.</summary>
    public CompanyInfo ToCompany() => new CompanyInfo
    {
        Name = CompanyName.Trim(),
        Phone = CompanyPhone.Trim(),
        Email = CompanyEmail.Trim(),
        Website = CompanyWebsite.Trim(),
    };

    /// <summary>The branding lowered into what the renderer consumes.</summary>
    public Branding ToBranding() => new Branding
    {
        AccentColor = Branding.IsValidColor(AccentColor.Trim()) ? AccentColor.Trim() : null,
        Logo = LoadBrandImage(LogoFile),
        LogoDark = LoadBrandImage(LogoDarkFile),
        Icon = LoadBrandImage(IconFile),
        HideLogo = HideLogo,
        HideIcon = HideIcon,
    };

    /// <summary>
    /// A blank or missing path gives null, so a deleted image drops that slot instead of failing.
    /// </summary>
    private static BrandImage LoadBrandImage(string path) =>
        string.IsNullOrEmpty(path) || !File.Exists(path) ? null : BrandImage.FromFile(path);
}
