/*
 * Holds the state, validation and actions behind a single WPF window: the report form, the
 * branding editor, the statistics consent panel and the update banner. Views bind to its
 * properties and to RelayCommands built in the constructor. Creating a report runs Validate,
 * builds ReportOptions, runs ReportWriter.Generate on a worker thread with progress marshalled
 * back to the UI, then fills the result properties. Persistent choices live in `settings`, which
 * is saved as soon as they change. Branding edits go to the `branding` clone until SaveBranding
 * copies them back. After any state change that gates commands, the class calls
 * CommandManager.InvalidateRequerySuggested so CanExecute is re-evaluated.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Media;
using App.Resources;
using PriroVel.Report.App.Services;
using PriroVel.Report.Core;

namespace PriroVel.Report.App.ViewModels;

/// <summary>The single page's state, validation and actions.</summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound on Description length. The Description setter truncates longer input to this
    /// many characters, and DescriptionCounter shows it as the divisor.
    /// </summary>
    public const int DescriptionMax = 200;
    public const string DonateUrl = "https://paypal.me/example-donations";

    /// <summary>
    /// Loaded once per view model and shared by every persisting setter and command. Each change
    /// writes through with settings.Save() straight away rather than on exit.
    /// </summary>
    private readonly AppSettings settings = AppSettings.Load();
    /// <summary>
    /// Exists only while CreateAsync is generating a report. It is created just before the worker
    /// starts and disposed and nulled in CreateAsync's finally, so CancelCommand's `cts?.Cancel()`
    /// does nothing outside a run.
    /// </summary>
    private CancellationTokenSource? cts;

    // ---- fields ----
    private string page = StringTable.GetText35();
    private string source = StringTable.GetText5();
    private bool includeHidden;
    private bool includeSystem;
    private string title = StringTable.GetText5();
    private string description = StringTable.GetText5();
    private string titleError = StringTable.GetText5();
    private string folderError = StringTable.GetText5();
    private bool protect;
    /// <summary>
    /// True only after a Create attempt failed on a title or folder error. While it is set, fixing
    /// both fields lets ClearValidationError wipe Error without pressing Create again.
    /// </summary>
    private bool submitted;
    private string password;
    private string outputFolder;
    private string outputName = StringTable.GetText5();
    private bool openWhenDone;
    private bool busy;
    private string status = StringTable.GetText5();
    private string statusDetail = StringTable.GetText5();
    private string error = StringTable.GetText5();
    private bool hasResult;
    private string resultSummary = StringTable.GetText5();
    private string lastReport = StringTable.GetText5();
    private string lastPassword = StringTable.GetText5();
    private string shareMessage = StringTable.GetText5();
    private string toast = StringTable.GetText5();
    private bool upiOpen;
    /// <summary>
    /// Working copy of settings for the branding editor. Company fields, accent colour and image
    /// paths are edited here; only SaveBranding copies them back into settings, and CancelEdit
    /// throws them away by recloning.
    /// </summary>
    private AppSettings branding;
    private bool editMode;
    private bool aboutExpanded;
    private string statsMessage = StringTable.GetText5();
    private bool showSentData;
    /// <summary>
    /// Last manifest returned by a check. A later check that finds nothing leaves it in place, so
    /// the banner and install command keep the earlier offer.
    /// </summary>
    private UpdateManifest? update;
    /// <summary>
    /// Set by DismissUpdateCommand to hide the banner. It is reset to false whenever a check
    /// returns a new manifest.
    /// </summary>
    private bool dismissedUpdate;
    /// <summary>
    /// Re-entry guard for CheckForUpdatesAsync. It also disables CheckUpdatesNowCommand while a
    /// check is in flight.
    /// </summary>
    private bool checkingUpdates;
    private bool installing;
    private double updateProgress;
    private string updateStatus = StringTable.GetText5();
    /// <summary>
    /// Compared against fixed StringTable values in IsUpdateAvailable and UpdateHeadline. Those
    /// getters read the field, not the property.
    /// </summary>
    private string updateState = StringTable.GetText36();

    /// <summary>
    /// Copies the persisted preferences into the backing fields before any command exists, so no
    /// setter runs and nothing is saved during construction.
    /// </summary>
    public MainViewModel()
    {
        outputFolder = settings.OutputFolder;
        // Protection always starts off, whatever was used last time, and a fresh password is
        // generated for when the user turns it on.
        protect = false;
        openWhenDone = settings.OpenWhenDone;
        includeHidden = settings.IncludeHidden;
        includeSystem = settings.IncludeSystem;
        password = PasswordGenerator.Generate(3, 4);
        branding = settings.Clone();
        // Commands whose CanExecute reads IsBusy or IsEditing are refreshed when those setters
        // call CommandManager.InvalidateRequerySuggested.
        BrowseSourceCommand = new RelayCommand(_ => BrowseSource(), _ => !IsBusy);
        BrowseOutputCommand = new RelayCommand(_ => BrowseOutput(), _ => !IsBusy);
        GeneratePasswordCommand = new RelayCommand(_ => Password = PasswordGenerator.Generate(3, 4),
            _ => Protect && !IsBusy);
        CopyPasswordCommand = new RelayCommand(_ => Copy(Password, StringTable.GetText207()),
            _ => Protect && !string.IsNullOrEmpty(Password));
        CreateCommand = new RelayCommand(async _ => await CreateAsync(), _ => !IsBusy);
        CancelCommand = new RelayCommand(_ => cts?.Cancel(), _ => IsBusy);
        OpenReportCommand = new RelayCommand(_ => Open(LastReportPath), _ => File.Exists(LastReportPath));
        ShowInFolderCommand = new RelayCommand(_ => ShowInFolder(LastReportPath), _ => File.Exists(LastReportPath));
        CopyLastPasswordCommand = new RelayCommand(_ => Copy(LastPassword, StringTable.GetText207()),
            _ => !string.IsNullOrEmpty(LastPassword));
        ShareWhatsAppCommand = new RelayCommand(_ => ShareWhatsApp(), _ => File.Exists(LastReportPath));
        NewReportCommand = new RelayCommand(_ => ResetForm(), _ => !IsBusy);
        // The command parameter is cast to string and used as the image kind. GetImage and
        // SetImage treat any kind other than the logo and dark-logo values as the icon.
        ChooseImageCommand = new RelayCommand(p => ChooseImage((string)p!), _ => IsEditing);
        ClearImageCommand = new RelayCommand(p => RemoveImage((string)p!), _ => IsEditing);
        // Has no CanExecute because ResetBranding enters edit mode itself when the editor is not
        // open.
        ResetBrandingCommand = new RelayCommand(_ => ResetBranding(), null);
        EditBrandingCommand = new RelayCommand(_ => BeginEdit(), _ => !IsEditing);
        SaveBrandingCommand = new RelayCommand(_ => SaveBranding(), _ => IsEditing);
        CancelBrandingCommand = new RelayCommand(_ => CancelEdit(), _ => IsEditing);
        // Install is offered only when a manifest is held, no install is running and no report is
        // being generated. InstallUpdateAsync repeats the update and busy checks.
        InstallUpdateCommand = new RelayCommand(async _ => await InstallUpdateAsync(), _ => update != null && !IsUpdating && !IsBusy);
        DismissUpdateCommand = new RelayCommand(_ => { dismissedUpdate = true; OnPropertyChanged(StringTable.GetText167()); }, null);
        CheckUpdatesNowCommand = new RelayCommand(async _ => await CheckForUpdatesAsync(manual: true), _ => !IsUpdating && !checkingUpdates);

        // Schedules an automatic update check three seconds after start-up unless a command-line
        // argument equals StringTable.GetText0. The continuation is run on the UI synchronization
        // context, so CheckForUpdatesAsync starts on the UI thread. Unwrap turns the nested task
        // into one task that is then discarded.
        if (Environment.GetCommandLineArgs().All(a => a != StringTable.GetText0()))
            _ = Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ => CheckForUpdatesAsync(false), TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();

        GoDonateCommand = new RelayCommand(_ => Page = StringTable.GetText40(), null);
        DismissDonateCardCommand = new RelayCommand(_ =>
        {
            // Hides the donate card for 30 days from now in UTC. ShowDonateCard compares against
            // UtcNow, so the card returns once that time has passed.
            settings.DonateCardHiddenUntil = DateTime.UtcNow.AddDays(30);
            settings.Save();
            OnPropertyChanged(StringTable.GetText208());
        }, null);
        OpenUrlCommand = new RelayCommand(p => { if (p is string url) Open(url); }, null);
        AcceptStatsCommand = new RelayCommand(_ => SetConsent(true), null);
        DeclineStatsCommand = new RelayCommand(_ => SetConsent(false), null);
        // Available only while sharing is enabled. SetConsent and DeleteStatsAsync call
        // InvalidateRequerySuggested so this is re-checked after consent changes.
        DeleteStatsCommand = new RelayCommand(async _ => await DeleteStatsAsync(), _ => ShareStatistics);
        ShowSentCommand = new RelayCommand(_ => { ShowSentData = true; OnPropertyChanged(StringTable.GetText158()); }, null);
        OpenLicenceCommand = new RelayCommand(_ =>
        {
            string licence = Path.Combine(AppContext.BaseDirectory, StringTable.GetText209());
            // Opens the licence file shipped next to the executable if it exists; otherwise it
            // opens the fixed fallback target from the string table.
            Open(File.Exists(licence) ? licence : StringTable.GetText210());
        }, null);
        CopyDataFolderCommand = new RelayCommand(_ => Copy(DataFolder, StringTable.GetText211()), null);
        // Creates the data folder first so the shell has an existing directory to open on a first
        // run.
        OpenDataFolderCommand = new RelayCommand(_ => { Directory.CreateDirectory(DataFolder); Open(DataFolder); }, null);
        DismissTipCommand = new RelayCommand(_ => MarkTipSeen(), null);
        // MarkTipSeen runs before the page change. The Page setter's own MarkTipSeen call then
        // returns early because the flag is already set.
        TipShowMeCommand = new RelayCommand(_ => { MarkTipSeen(); Page = StringTable.GetText9(); }, null);
        SampleReportCommand = new RelayCommand(_ => MakeSample(), _ => !IsBusy);
        OpenWebsiteCommand = new RelayCommand(_ => Open(StringTable.GetText212()), null);
        DonateCommand = new RelayCommand(_ => Open(StringTable.GetText213()), null);
        ShowUpiCommand = new RelayCommand(_ => UpiOpen = true, null);
        CloseUpiCommand = new RelayCommand(_ => UpiOpen = false, null);
    }

    public string AppVersion => StringTable.GetText37() + AppInfo.Version;

    public string Page
    {
        get => page;
        set
        {
            // Set returns false when the value is unchanged, so re-selecting the current page
            // triggers neither side effect below.
            if (!Set(ref page, value, StringTable.GetText38())) return;
            // Visiting this page counts as having seen the white-label tip, which is persisted
            // once by MarkTipSeen.
            if (value == StringTable.GetText9()) MarkTipSeen();
            // Four pages force the About section open, so navigating straight to one of them shows
            // its content expanded.
            if (value == StringTable.GetText39() || value == StringTable.GetText40()
                || value == StringTable.GetText41() || value == StringTable.GetText42())
                AboutExpanded = true;
        }
    }

    public string SourceFolder
    {
        get => source;
        set
        {
            // The label of the old folder is captured before the change so the title can tell
            // whether it was still auto-filled.
            string previousLabel = FolderLabel(source);
            if (!Set(ref source, value, StringTable.GetText43())) return;
            // Only an existing directory clears the folder error. A non-existent path keeps any
            // error until Validate runs again.
            if (Directory.Exists(value))
            {
                FolderError = StringTable.GetText5();
                ClearValidationError();
            }
            // The title follows the folder only while it is blank or still equals the old folder's
            // label. Example: source C:\Jobs\Alpha with title Alpha, then switching to
            // C:\Jobs\Beta makes the title Beta. A typed title such as "Q3 audit" is kept.
            if (string.IsNullOrWhiteSpace(Title) || Title == previousLabel)
                Title = FolderLabel(value);
        }
    }

    public bool IncludeHidden
    {
        get => includeHidden;
        set
        {
            // The flag is persisted only when it actually changed. IncludeSystem and OpenWhenDone
            // below follow the same pattern.
            if (Set(ref includeHidden, value, StringTable.GetText44()))
            {
                settings.IncludeHidden = value;
                settings.Save();
            }
        }
    }

    public bool IncludeSystem
    {
        get => includeSystem;
        set
        {
            if (Set(ref includeSystem, value, StringTable.GetText45()))
            {
                settings.IncludeSystem = value;
                settings.Save();
            }
        }
    }

    public string Title
    {
        get => title;
        set
        {
            // The file name suggested by the old title is computed before the change, so the
            // output name can tell whether it was auto-filled.
            string previousName = SuggestFileName(title);
            if (!Set(ref title, value, StringTable.GetText46())) return;
            if (!string.IsNullOrWhiteSpace(value))
            {
                TitleError = StringTable.GetText5();
                ClearValidationError();
            }
            // The output name follows the title only while it is blank or still equals the
            // previous suggestion. Through SourceFolder, a folder change can therefore cascade
            // into the title and then into the output file name.
            if (string.IsNullOrWhiteSpace(OutputFileName) || OutputFileName == previousName)
                OutputFileName = SuggestFileName(value);
        }
    }

    /// <summary>
    /// Builds a file-name stem from a title. Invalid file-name characters and whitespace become
    /// '-', the text is split on '-' with empty pieces dropped (collapsing runs, and splitting on
    /// hyphens already present), and the pieces are rejoined with the GetText47 separator before
    /// GetText48 is appended. Example: "My  Report/2" splits into My, Report and 2. A title of only
    /// separators gives no pieces and returns the GetText5 value.
    /// </summary>
    private static string SuggestFileName(string text)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string[] parts = new string(text.Trim()
                .Select(ch => invalid.Contains(ch) || char.IsWhiteSpace(ch) ? '-' : ch)
                .ToArray())
            .Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 0)
            return string.Join(StringTable.GetText47(), parts) + StringTable.GetText48();
        return StringTable.GetText5();
    }

    public string TitleError
    {
        get => titleError;
        private set
        {
            // Raises one more notification for a dependent property whenever the message changes.
            // FolderError does the same.
            if (Set(ref titleError, value, StringTable.GetText49()))
                OnPropertyChanged(StringTable.GetText50());
        }
    }

    public bool HasTitleError => TitleError.Length > 0;

    public string FolderError
    {
        get => folderError;
        private set
        {
            if (Set(ref folderError, value, StringTable.GetText51()))
                OnPropertyChanged(StringTable.GetText52());
        }
    }

    public bool HasFolderError => FolderError.Length > 0;

    /// <summary>
    /// Wipes the form error only after a submit that failed on title or folder, and only once
    /// neither field still has an error. Other validation messages are not cleared here because
    /// CreateAsync leaves submitted false for them.
    /// </summary>
    private void ClearValidationError()
    {
        if (submitted && !HasTitleError && !HasFolderError)
        {
            Error = StringTable.GetText5();
            submitted = false;
        }
    }

    public string Description
    {
        get => description;
        set
        {
            // Pasted or bound text longer than DescriptionMax is cut to its first 200 characters
            // before being stored, so the stored value never exceeds the limit.
            if (value.Length > DescriptionMax)
                value = value.Substring(0, DescriptionMax);
            if (Set(ref description, value, StringTable.GetText53()))
                OnPropertyChanged(StringTable.GetText54());
        }
    }

    /// <summary>
    /// Shown as the current length, the GetText55 separator and the limit, for example 37 then 200.
    /// </summary>
    public string DescriptionCounter => $"{description.Length}{StringTable.GetText55()}{DescriptionMax}";

    public bool Protect
    {
        get => protect;
        set => Set(ref protect, value, StringTable.GetText56());
    }

    public string Password
    {
        get => password;
        set => Set(ref password, value, StringTable.GetText57());
    }

    public string OutputFolder
    {
        get => outputFolder;
        set
        {
            // Changing the folder or the file name raises the same extra notification, so the
            // derived output warning is re-read.
            if (Set(ref outputFolder, value, StringTable.GetText58()))
                OnPropertyChanged(StringTable.GetText59());
        }
    }

    public string OutputFileName
    {
        get => outputName;
        set
        {
            if (Set(ref outputName, value, StringTable.GetText60()))
                OnPropertyChanged(StringTable.GetText59());
        }
    }

    public bool OpenWhenDone
    {
        get => openWhenDone;
        set
        {
            if (Set(ref openWhenDone, value, StringTable.GetText61()))
            {
                settings.OpenWhenDone = value;
                settings.Save();
            }
        }
    }

    /// <summary>
    /// Joins the trimmed folder and file name. The GetText62 extension is appended unless the name
    /// already ends with GetText62 or GetText63, compared case-insensitively. Example: "report"
    /// gains the GetText62 extension, while a name already ending in either one is left alone. An
    /// empty name is left empty, which yields just the folder.
    /// </summary>
    private string OutputPath
    {
        get
        {
            string name = OutputFileName.Trim();
            if (name.Length > 0
                && !name.EndsWith(StringTable.GetText62(), StringComparison.OrdinalIgnoreCase)
                && !name.EndsWith(StringTable.GetText63(), StringComparison.OrdinalIgnoreCase))
                name += StringTable.GetText62();
            return Path.Combine(OutputFolder.Trim(), name);
        }
    }

    /// <summary>
    /// Returns the path unchanged if no file exists there. Otherwise it tries name, the GetText47
    /// separator, a counter starting at 2, and the extension, counting up until a free name is
    /// found. Example: if report and the report-2 variant both exist, it returns the variant with
    /// 3.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string? folder = Path.GetDirectoryName(path);
        string name = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        int n = 2;
        while (true)
        {
            string candidate = Path.Combine(folder!, $"{name}{StringTable.GetText47()}{n}{extension}");
            if (!File.Exists(candidate)) return candidate;
            n++;
        }
    }

    /// <summary>
    /// When the chosen file already exists, names the alternative UniquePath would pick, which is
    /// the name CreateAsync actually writes to. Any exception while probing the path yields the
    /// GetText5 value instead of failing the binding.
    /// </summary>
    public string OutputWarning
    {
        get
        {
            try
            {
                if (OutputFileName.Trim().Length == 0 || !File.Exists(OutputPath))
                    return StringTable.GetText5();
                return StringTable.GetText64() + Path.GetFileName(UniquePath(OutputPath)) + StringTable.GetText65();
            }
            catch (Exception)
            {
                return StringTable.GetText5();
            }
        }
    }

    public bool IsBusy
    {
        get => busy;
        private set
        {
            // Toggling busy refreshes every command whose CanExecute depends on IsBusy, such as
            // Create, Cancel and the browse buttons.
            if (Set(ref busy, value, StringTable.GetText66()))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string Status
    {
        get => status;
        private set => Set(ref status, value, StringTable.GetText67());
    }

    public string StatusDetail
    {
        get => statusDetail;
        private set => Set(ref statusDetail, value, StringTable.GetText68());
    }

    public string Error
    {
        get => error;
        private set => Set(ref error, value, StringTable.GetText69());
    }

    public bool HasResult
    {
        get => hasResult;
        private set => Set(ref hasResult, value, StringTable.GetText70());
    }

    public string ResultSummary
    {
        get => resultSummary;
        private set => Set(ref resultSummary, value, StringTable.GetText71());
    }

    /// <summary>
    /// Stays set after ResetForm, so the open, show-in-folder and share commands keep working on
    /// the last report while its file exists.
    /// </summary>
    public string LastReportPath
    {
        get => lastReport;
        private set => Set(ref lastReport, value, StringTable.GetText72());
    }

    public string LastPassword
    {
        get => lastPassword;
        private set
        {
            if (Set(ref lastPassword, value, StringTable.GetText73()))
                OnPropertyChanged(StringTable.GetText74());
        }
    }

    /// <summary>
    /// Drives visibility of the copy-password area. It is notified by the LastPassword setter.
    /// </summary>
    public bool HasLastPassword => !string.IsNullOrEmpty(LastPassword);

    public string Toast
    {
        get => toast;
        private set => Set(ref toast, value, StringTable.GetText75());
    }

    public ICommand BrowseSourceCommand { get; }
    public ICommand BrowseOutputCommand { get; }
    public ICommand GeneratePasswordCommand { get; }
    public ICommand CopyPasswordCommand { get; }
    public ICommand CreateCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand OpenReportCommand { get; }
    public ICommand ShowInFolderCommand { get; }
    public ICommand CopyLastPasswordCommand { get; }
    public ICommand ShareWhatsAppCommand { get; }
    public ICommand NewReportCommand { get; }
    public ICommand ChooseImageCommand { get; }
    public ICommand ClearImageCommand { get; }
    public ICommand ResetBrandingCommand { get; }
    public ICommand SampleReportCommand { get; }
    public ICommand OpenWebsiteCommand { get; }
    public ICommand DonateCommand { get; }

    public bool UpiOpen
    {
        get => upiOpen;
        set => Set(ref upiOpen, value, StringTable.GetText76());
    }

    public ICommand ShowUpiCommand { get; }
    public ICommand CloseUpiCommand { get; }

    private void BrowseSource()
    {
        var dialog = new OpenFolderDialog { Title = StringTable.GetText77() };
        // Starts the folder picker at the current source only if that directory still exists.
        if (Directory.Exists(SourceFolder))
            dialog.InitialDirectory = SourceFolder;
        if (dialog.ShowDialog() == true)
            SourceFolder = dialog.FolderName;
    }

    private void BrowseOutput()
    {
        var dialog = new OpenFolderDialog { Title = StringTable.GetText78() };
        if (Directory.Exists(OutputFolder))
            dialog.InitialDirectory = OutputFolder;
        if (dialog.ShowDialog() == true)
            OutputFolder = dialog.FolderName;
    }

    /// <summary>
    /// Entry point for drag-and-drop from the view. Drops are ignored while a report is generating
    /// or when the path is not a directory. An accepted drop also switches to the page the form
    /// starts on.
    /// </summary>
    public void DropFolder(string path)
    {
        if (IsBusy) return;
        if (Directory.Exists(path))
        {
            SourceFolder = path;
            Page = StringTable.GetText35();
        }
    }

    /// <summary>
    /// Returns the first problem as a message, or null when the form is ready. It also refreshes
    /// FolderError and TitleError as a side effect, so the inline field errors update even when
    /// another check fails first.
    /// </summary>
    private string? Validate()
    {
        // A blank folder and a missing folder get different messages, and an existing folder
        // clears the error.
        FolderError = string.IsNullOrWhiteSpace(SourceFolder) ? StringTable.GetText80()
            : !Directory.Exists(SourceFolder) ? StringTable.GetText79()
            : StringTable.GetText5();
        TitleError = string.IsNullOrWhiteSpace(Title) ? StringTable.GetText81() : StringTable.GetText5();
        // When both required fields are wrong, one combined message is returned instead of either
        // field's message.
        if (HasFolderError && HasTitleError) return StringTable.GetText82();
        if (HasFolderError) return FolderError;
        if (HasTitleError) return TitleError;
        // With protection on, the trimmed password must be at least 6 characters. A null password
        // is treated as the GetText5 value before trimming.
        if (Protect && (Password ?? StringTable.GetText5()).Trim().Length < 6)
            return StringTable.GetText83();
        if (string.IsNullOrWhiteSpace(OutputFolder)) return StringTable.GetText84();
        if (string.IsNullOrWhiteSpace(OutputFileName)) return StringTable.GetText85();
        if (OutputFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return StringTable.GetText86();
        // Rejects an output file inside the source tree. The source path is normalised and has
        // trailing backslashes trimmed before the GetText87 suffix is added, and the check is a
        // case-insensitive prefix match, so the report is never written into the folder being
        // scanned.
        string output = Path.GetFullPath(OutputPath);
        string sourceRoot = Path.GetFullPath(SourceFolder).TrimEnd('\\') + StringTable.GetText87();
        if (output.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase))
            return StringTable.GetText88();
        return null;
    }

    /// <summary>
    /// Runs one report: it validates, creates the output folder, builds the options, then generates
    /// on a worker thread while progress and cancellation flow through `cts` and a Progress
    /// callback. On success it fills the result, share text and stats, and saves the output folder.
    /// </summary>
    private async Task CreateAsync()
    {
        Error = StringTable.GetText5();
        HasResult = false;
        string? problem = Validate();
        if (problem != null)
        {
            Error = problem;
            // submitted is raised only for title or folder errors, because those are the ones
            // ClearValidationError can resolve as the user edits.
            submitted = HasTitleError || HasFolderError;
            return;
        }

        try
        {
            // The output folder is created before anything else touches it. A failure here is
            // shown as an error and nothing is generated.
            Directory.CreateDirectory(OutputFolder.Trim());
        }
        catch (Exception ex)
        {
            Error = StringTable.GetText247() + ex.Message;
            return;
        }

        ReportOptions options;
        // Building the options resolves UniquePath and converts settings to company and branding
        // values. Any exception there becomes a form error rather than reaching the command.
        try
        {
            options = new ReportOptions
            {
                SourceFolder = SourceFolder.Trim(),
                OutputFile = UniquePath(OutputPath),
                RootLabel = Title,
                Password = Protect ? Password.Trim() : null,
                Scan = new ScanOptions { IncludeHidden = IncludeHidden, IncludeSystem = IncludeSystem },
                Details = new ReportDetails { Title = Title, Description = Description },
                Company = settings.ToCompany(),
                Branding = settings.ToBranding()
            };
        }
        catch (Exception ex)
        {
            Error = StringTable.GetText248() + ex.Message + StringTable.GetText249();
            return;
        }

        // Busy is set only after all pre-checks succeed, so a validation failure never disables
        // the form.
        IsBusy = true;
        Status = StringTable.GetText250();
        StatusDetail = StringTable.GetText5();
        cts = new CancellationTokenSource();
        // The Progress instance is created on the UI thread and captures its synchronization
        // context, so Status and StatusDetail are set on the UI thread even though the scan runs
        // in Task.Run.
        var progress = new Progress<ScanProgress>(p =>
        {
            Status = StringTable.GetText238() + p.Files.ToString(StringTable.GetText196())
                + StringTable.GetText239() + p.Folders.ToString(StringTable.GetText196())
                + StringTable.GetText240();
            StatusDetail = p.CurrentFolder;
        });

        try
        {
            CancellationToken token = cts.Token;
            // The same token goes to Task.Run and to the generator. Cancelling before or during
            // the run surfaces as OperationCanceledException, which is caught below.
            ReportResult result = await Task.Run(() => ReportWriter.Generate(options, progress, token), token);
            LastReportPath = result.OutputFile;
            // The password is kept for copying and sharing only if the writer reports the file as
            // protected. It is the trimmed value placed in options.
            LastPassword = result.Protected ? options.Password : StringTable.GetText5();
            shareMessage = ShareMessage.ForReport(options.Details.Title, result.Files, FormatBytes(result.Bytes),
                LastPassword, options.Company.Name);
            // The summary uses the writer's file count, its folder count minus one, the formatted
            // scanned size and the formatted report size.
            string summary = result.Files.ToString(StringTable.GetText196()) + StringTable.GetText239()
                + (result.Folders - 1).ToString(StringTable.GetText196()) + StringTable.GetText251()
                + FormatBytes(result.Bytes) + StringTable.GetText252() + FormatBytes(result.ReportBytes);
            // The unreadable-folders note is appended only when at least one folder could not be
            // read.
            string unreadable = result.UnreadableFolders <= 0
                ? StringTable.GetText5()
                : StringTable.GetText253() + result.UnreadableFolders.ToString(StringTable.GetText196()) + StringTable.GetText254();
            ResultSummary = summary + unreadable;
            HasResult = true;
            Status = StringTable.GetText5();
            StatusDetail = StringTable.GetText5();
            // The second argument is true when the saved company name, trimmed, differs
            // case-insensitively from a default CompanyInfo name.
            Analytics.ReportCreated(result.Protected,
                !string.Equals(settings.CompanyName.Trim(), new CompanyInfo().Name, StringComparison.OrdinalIgnoreCase),
                result.Files);
            // The folder is remembered only after a successful run, so a failed or cancelled run
            // does not change the saved default.
            settings.OutputFolder = OutputFolder.Trim();
            settings.Save();
            OnPropertyChanged(StringTable.GetText59());
            if (OpenWhenDone)
                Open(result.OutputFile);
        }
        catch (OperationCanceledException)
        {
            // Cancellation sets its own status and no Error. The partial result is discarded
            // because the result properties were cleared at the start.
            Status = StringTable.GetText255();
            StatusDetail = StringTable.GetText5();
        }
        catch (Exception ex)
        {
            Status = StringTable.GetText5();
            StatusDetail = StringTable.GetText5();
            Error = StringTable.GetText256() + ex.Message;
        }
        finally
        {
            // Always runs, so the form re-enables and the token source is released whether the run
            // succeeded, failed or was cancelled.
            IsBusy = false;
            cts.Dispose();
            cts = null;
        }
    }

    /// <summary>
    /// Clears the report-specific inputs and results but keeps the output folder, the scan options,
    /// the branding and LastReportPath. Title is set after SourceFolder, and the output name and
    /// errors after Title, so the cascading setters cannot leave stale values behind.
    /// </summary>
    private void ResetForm()
    {
        SourceFolder = StringTable.GetText5();
        Title = StringTable.GetText5();
        Description = StringTable.GetText5();
        TitleError = StringTable.GetText5();
        FolderError = StringTable.GetText5();
        OutputFileName = StringTable.GetText5();
        Password = PasswordGenerator.Generate(3, 4);
        Protect = false;
        HasResult = false;
        LastPassword = StringTable.GetText5();
        Error = StringTable.GetText5();
        Status = StringTable.GetText5();
    }

    public bool IsEditing
    {
        get => editMode;
        private set
        {
            // Entering or leaving edit mode re-evaluates the branding commands, which are gated on
            // IsEditing.
            if (Set(ref editMode, value, StringTable.GetText89()))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public ICommand EditBrandingCommand { get; }
    public ICommand SaveBrandingCommand { get; }
    public ICommand CancelBrandingCommand { get; }

    /// <summary>
    /// Writes only to the branding clone. Nothing persists until SaveBranding. The other company
    /// fields behave the same way.
    /// </summary>
    public string CompanyName
    {
        get => branding.CompanyName;
        set
        {
            branding.CompanyName = value;
            OnPropertyChanged(StringTable.GetText90());
        }
    }

    public string CompanyPhone
    {
        get => branding.CompanyPhone;
        set
        {
            branding.CompanyPhone = value;
            OnPropertyChanged(StringTable.GetText91());
        }
    }

    public string CompanyEmail
    {
        get => branding.CompanyEmail;
        set
        {
            branding.CompanyEmail = value;
            OnPropertyChanged(StringTable.GetText92());
        }
    }

    public string CompanyWebsite
    {
        get => branding.CompanyWebsite;
        set
        {
            branding.CompanyWebsite = value;
            OnPropertyChanged(StringTable.GetText93());
        }
    }

    public string AccentColor
    {
        get => branding.AccentColor;
        set
        {
            branding.AccentColor = value;
            // The colour text feeds two derived values, the brush and the warning, so three
            // notifications are raised.
            OnPropertyChanged(StringTable.GetText94());
            OnPropertyChanged(StringTable.GetText95());
            OnPropertyChanged(StringTable.GetText96());
        }
    }

    /// <summary>
    /// Builds a new brush on each read. Text that Branding.IsValidColor rejects, blank text
    /// included, gets a fixed fallback colour instead of throwing in ColorConverter.
    /// </summary>
    public Brush AccentBrush
    {
        get
        {
            if (!Branding.IsValidColor(AccentColor.Trim()))
                return new SolidColorBrush(Color.FromRgb(26, 26, 63));
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(AccentColor.Trim()));
        }
    }

    /// <summary>
    /// A blank colour produces no warning, although AccentBrush still uses the fallback for it.
    /// Only non-blank invalid text warns.
    /// </summary>
    public string AccentWarning
    {
        get
        {
            if (AccentColor.Trim().Length != 0 && !Branding.IsValidColor(AccentColor.Trim()))
                return StringTable.GetText97();
            return StringTable.GetText5();
        }
    }

    /// <summary>
    /// Previews read the clone, so an image chosen in the editor appears before it is saved.
    /// </summary>
    public ImageSource? LogoPreview => ImageTools.Preview(branding.LogoFile);
    public ImageSource? LogoDarkPreview => ImageTools.Preview(branding.LogoDarkFile);
    public ImageSource? IconPreview => ImageTools.Preview(branding.IconFile);

    public string LogoStatus => !LogoHidden
        ? ImageStatus(branding.LogoFile, StringTable.GetText98())
        : StringTable.GetText99();

    /// <summary>
    /// When the logo is hidden, the dark logo reports the hidden text too. Otherwise its fallback
    /// text depends on whether a main logo is set.
    /// </summary>
    public string LogoDarkStatus => !LogoHidden
        ? ImageStatus(branding.LogoDarkFile, branding.LogoFile == null ? StringTable.GetText101() : StringTable.GetText100())
        : StringTable.GetText102();

    /// <summary>
    /// The icon's fallback text varies with the logo: one text if the logo is hidden, another if no
    /// logo file is set, and a third otherwise.
    /// </summary>
    public string IconStatus => !IconHidden
        ? ImageStatus(branding.IconFile, LogoHidden ? StringTable.GetText105()
            : branding.LogoFile == null ? StringTable.GetText104() : StringTable.GetText103())
        : StringTable.GetText106();

    public bool HasLogo => branding.LogoFile != null;
    public bool HasLogoDark => branding.LogoDarkFile != null;
    public bool HasIcon => branding.IconFile != null;
    public bool LogoHidden => branding.HideLogo;
    public bool IconHidden => branding.HideIcon;
    public bool CanRemoveLogo => !LogoHidden;
    public bool CanRemoveIcon => !IconHidden;
    /// <summary>
    /// Default placeholders show only when nothing custom is set and nothing is hidden. For
    /// example, the default icon shows only if there is no icon, the icon is not hidden, there is
    /// no logo and the logo is not hidden.
    /// </summary>
    public bool ShowDefaultLogo => !HasLogo && !LogoHidden;
    public bool ShowDefaultIcon => !HasIcon && !IconHidden && !HasLogo && !LogoHidden;
    public bool ShowDefaultDarkLogo => !HasLogo && !HasLogoDark && !LogoHidden;
    public bool ShowPlateLogo => HasLogo && !HasLogoDark && LogoPreview != null && !LogoHidden;

    /// <summary>
    /// With no file it returns the caller's fallback, and with a missing file a missing-file text.
    /// Otherwise it returns one of two descriptions depending on whether the path contains
    /// GetText108, plus an extra note when the path ends with GetText19.
    /// </summary>
    private static string ImageStatus(string? file, string fallback)
    {
        if (file == null) return fallback;
        if (!File.Exists(file)) return StringTable.GetText107();
        return (file.Contains(StringTable.GetText108(), StringComparison.Ordinal)
                   ? StringTable.GetText110()
                   : StringTable.GetText109() + Path.GetFileName(file))
               + (file.EndsWith(StringTable.GetText19(), StringComparison.OrdinalIgnoreCase)
                   ? StringTable.GetText111()
                   : StringTable.GetText5());
    }

    /// <summary>
    /// Re-notifies every branding-derived property after the clone is replaced or edited, so the
    /// bindings re-read it all at once.
    /// </summary>
    private void RaiseBrandingChanged()
    {
        foreach (string name in new[]
                 {
                     StringTable.GetText90(), StringTable.GetText91(), StringTable.GetText92(), StringTable.GetText93(),
                     StringTable.GetText94(), StringTable.GetText95(), StringTable.GetText96(), StringTable.GetText112(),
                     StringTable.GetText113(), StringTable.GetText114(), StringTable.GetText115(), StringTable.GetText116(),
                     StringTable.GetText117(), StringTable.GetText118(), StringTable.GetText119(), StringTable.GetText120(),
                     StringTable.GetText121(), StringTable.GetText122(), StringTable.GetText123(), StringTable.GetText124(),
                     StringTable.GetText125(), StringTable.GetText126(), StringTable.GetText127(), StringTable.GetText128()
                 })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Maps a kind string to its image path. Anything other than the logo and dark-logo values is
    /// read as the icon.
    /// </summary>
    private static string? GetImage(AppSettings s, string kind)
    {
        if (kind == StringTable.GetText129()) return s.LogoFile;
        if (kind == StringTable.GetText130()) return s.LogoDarkFile;
        return s.IconFile;
    }

    private static void SetImage(AppSettings s, string kind, string? file)
    {
        if (kind == StringTable.GetText129())
        {
            s.LogoFile = file;
            return;
        }
        if (kind == StringTable.GetText130())
        {
            s.LogoDarkFile = file;
            return;
        }
        s.IconFile = file;
    }

    /// <summary>
    /// Starts editing from a fresh clone of the saved settings, discarding any earlier unsaved
    /// clone state.
    /// </summary>
    private void BeginEdit()
    {
        branding = settings.Clone();
        IsEditing = true;
        RaiseBrandingChanged();
    }

    /// <summary>
    /// Lets the user pick a file and stores a copy under the pending name kind + GetText135
    /// (GetText136 for the icon kind), passing 256, 256 for the icon and 880, 240 for the others to
    /// ImageTools.StoreBrandImage. Only the clone points at the copy until SaveBranding.
    /// </summary>
    private void ChooseImage(string kind)
    {
        var dialog = new OpenFileDialog
        {
            Title = kind == StringTable.GetText131() ? StringTable.GetText133() : StringTable.GetText132(),
            Filter = StringTable.GetText134()
        };
        // Nothing changes if the dialog is cancelled.
        if (dialog.ShowDialog() != true) return;
        try
        {
            string stored = kind == StringTable.GetText131()
                ? ImageTools.StoreBrandImage(dialog.FileName, StringTable.GetText136(), 256, 256)
                : ImageTools.StoreBrandImage(dialog.FileName, kind + StringTable.GetText135(), 880, 240);
            SetImage(branding, kind, stored);
            // Choosing a logo or an icon un-hides it, undoing an earlier removal in the same
            // session.
            if (kind == StringTable.GetText129()) branding.HideLogo = false;
            if (kind == StringTable.GetText131()) branding.HideIcon = false;
            RaiseBrandingChanged();
        }
        catch (Exception ex)
        {
            ShowToast(StringTable.GetText137() + ex.Message);
        }
    }

    /// <summary>
    /// Removing the logo also hides it and drops the dark logo. Removing the icon hides it.
    /// Removing the dark logo only clears its path. No file is deleted here; SaveBranding or
    /// CancelEdit does that.
    /// </summary>
    private void RemoveImage(string kind)
    {
        SetImage(branding, kind, null);
        if (kind == StringTable.GetText129())
        {
            branding.HideLogo = true;
            branding.LogoDarkFile = null;
        }
        if (kind == StringTable.GetText131()) branding.HideIcon = true;
        RaiseBrandingChanged();
    }

    /// <summary>
    /// Copies default branding into the clone, opening the editor first if needed. The defaults
    /// take effect only when saved.
    /// </summary>
    private void ResetBranding()
    {
        if (!IsEditing) BeginEdit();
        branding.CopyBrandingFrom(new AppSettings());
        RaiseBrandingChanged();
        ShowToast(StringTable.GetText138());
    }

    /// <summary>
    /// Commits the editor. For each image kind whose path changed, the saved files for that kind
    /// are deleted and the new file is moved to BrandingFolder as kind plus its extension. The
    /// clone is copied into settings and saved, leftover pending files are deleted, and the editor
    /// closes on a fresh clone.
    /// </summary>
    private void SaveBranding()
    {
        try
        {
            foreach (string kind in new[] { StringTable.GetText129(), StringTable.GetText130(), StringTable.GetText131() })
            {
                string? saved = GetImage(settings, kind);
                string? edited = GetImage(branding, kind);
                // An unchanged path needs no file work. This also covers both paths being null.
                if (edited == saved) continue;
                // The saved files for the kind are deleted whatever their extension, so a new
                // image with a different extension leaves no old copy behind. When the edited path
                // is null this is the whole removal.
                DeleteBrandImages(kind, false);
                if (edited != null)
                {
                    string target = Path.Combine(AppSettings.BrandingFolder, kind + Path.GetExtension(edited));
                    // Overwrites any file of the same target name and repoints the clone at the
                    // moved file before the clone is copied into settings.
                    File.Move(edited, target, true);
                    SetImage(branding, kind, target);
                }
            }
            settings.CopyBrandingFrom(branding);
            settings.Save();
            DeletePendingImages();
            branding = settings.Clone();
            IsEditing = false;
            RaiseBrandingChanged();
            ShowToast(StringTable.GetText139());
        }
        catch (Exception ex)
        {
            // If any step throws, the message is shown as a toast and edit mode stays on. Steps
            // that already ran stay done, and settings.Save is not reached.
            ShowToast(StringTable.GetText140() + ex.Message);
        }
    }

    /// <summary>
    /// Discards the edit session: pending image files are deleted and the clone is rebuilt from the
    /// saved settings.
    /// </summary>
    private void CancelEdit()
    {
        DeletePendingImages();
        branding = settings.Clone();
        IsEditing = false;
        RaiseBrandingChanged();
    }

    /// <summary>
    /// Deletes files in BrandingFolder whose name without extension equals the kind, or kind +
    /// GetText135 when pending is true. The name comparison is ordinal. Files that are in use are
    /// skipped because IOException is swallowed.
    /// </summary>
    private static void DeleteBrandImages(string kind, bool pending)
    {
        if (!Directory.Exists(AppSettings.BrandingFolder)) return;
        string name = pending ? kind + StringTable.GetText135() : kind;
        foreach (string file in Directory.EnumerateFiles(AppSettings.BrandingFolder))
        {
            if (Path.GetFileNameWithoutExtension(file) == name)
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    private static void DeletePendingImages()
    {
        foreach (string kind in new[] { StringTable.GetText129(), StringTable.GetText130(), StringTable.GetText131() })
            DeleteBrandImages(kind, true);
    }

    /// <summary>
    /// Writes a sample report built from SampleData to a fixed file in the temp folder and opens
    /// it. It uses the branding clone, so an open editor's unsaved choices appear in the sample.
    /// </summary>
    private void MakeSample()
    {
        try
        {
            string path = Path.Combine(Path.GetTempPath(), StringTable.GetText141());
            var options = new ReportOptions
            {
                SourceFolder = StringTable.GetText5(),
                OutputFile = path,
                Details = SampleData.Details,
                Company = branding.ToCompany(),
                Branding = branding.ToBranding()
            };
            ReportWriter.Write(SampleData.Build(), options, DateTimeOffset.Now);
            Open(path);
        }
        catch (Exception ex)
        {
            ShowToast(StringTable.GetText142() + ex.Message);
        }
    }

    public bool AboutExpanded
    {
        get => aboutExpanded;
        set => Set(ref aboutExpanded, value, StringTable.GetText143());
    }

    /// <summary>
    /// True when no hide-until date is stored or that date has passed.
    /// </summary>
    public bool ShowDonateCard
    {
        get
        {
            return settings.DonateCardHiddenUntil is not DateTime until || until < DateTime.UtcNow;
        }
    }

    public ICommand GoDonateCommand { get; }
    public ICommand DismissDonateCardCommand { get; }
    public ICommand OpenUrlCommand { get; }
    public ICommand OpenLicenceCommand { get; }
    public ICommand CopyDataFolderCommand { get; }
    public ICommand OpenDataFolderCommand { get; }

    public string VersionNumber => AppInfo.Version;

    public ICommand AcceptStatsCommand { get; }
    public ICommand DeclineStatsCommand { get; }
    public ICommand DeleteStatsCommand { get; }
    public ICommand ShowSentCommand { get; }

    public bool StatsAvailable => Analytics.Available;
    public bool ShowStatsBanner => Analytics.NeedsConsent;

    /// <summary>
    /// Reads live from Analytics. Setting it goes through SetConsent so the message, bindings and
    /// commands update together.
    /// </summary>
    public bool ShareStatistics
    {
        get => Analytics.Enabled;
        set => SetConsent(value);
    }

    public string UpdateCheckText => !Analytics.Available ? StringTable.GetText144() : StringTable.GetText145();

    public string LocalProcessingText => StringTable.GetText146();

    public string StatsSummary => !ShareStatistics ? StringTable.GetText147() : StringTable.GetText148();

    public string StatsMessage
    {
        get => statsMessage;
        private set => Set(ref statsMessage, value, StringTable.GetText149());
    }

    public bool ShowSentData
    {
        get => showSentData;
        private set => Set(ref showSentData, value, StringTable.GetText150());
    }

    /// <summary>
    /// Shows GetText151 when Analytics has no installation id, and otherwise GetText152 followed by
    /// the id.
    /// </summary>
    public string StatsInstallationText
    {
        get
        {
            string? id = Analytics.InstallationId;
            if (id == null) return StringTable.GetText151();
            return StringTable.GetText152() + id;
        }
    }

    /// <summary>
    /// Lists each sent event as its formatted timestamp, the GetText237 separator, the event name,
    /// a newline and its payload, with a blank line between entries. An empty list gives
    /// GetText153.
    /// </summary>
    public string SentDataText
    {
        get
        {
            var sent = Analytics.Sent;
            if (sent.Count != 0)
                return string.Join(Environment.NewLine + Environment.NewLine,
                    sent.Select(s => s.TsUtc.ToString(StringTable.GetText236()) + StringTable.GetText237()
                                     + s.Event + Environment.NewLine + s.Payload));
            return StringTable.GetText153();
        }
    }

    /// <summary>
    /// Public so the view can refresh the statistics properties after Analytics changes outside
    /// this class.
    /// </summary>
    public void RefreshStatsBindings()
    {
        foreach (string name in new[]
                 {
                     StringTable.GetText154(), StringTable.GetText155(), StringTable.GetText156(),
                     StringTable.GetText157(), StringTable.GetText158()
                 })
            OnPropertyChanged(name);
    }

    private void SetConsent(bool accept)
    {
        Analytics.SetConsent(accept);
        // Declining shows a message and accepting clears it.
        StatsMessage = accept ? StringTable.GetText5() : StringTable.GetText159();
        RefreshStatsBindings();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Shows an in-progress message while the deletion request runs, then a success or failure
    /// message.
    /// </summary>
    private async Task DeleteStatsAsync()
    {
        StatsMessage = StringTable.GetText257();
        bool deleted = await Analytics.DeleteMyDataAsync();
        StatsMessage = deleted ? StringTable.GetText259() : StringTable.GetText258();
        RefreshStatsBindings();
        CommandManager.InvalidateRequerySuggested();
    }

    public string ProductPageUrl => StringTable.GetText160();

    /// <summary>
    /// Gives the last folder name of a path after trailing slashes are trimmed. Example: C:\Data\
    /// gives Data. A drive root such as C:\ trims to C:, which has no file-name part, so the
    /// trimmed text itself is returned.
    /// </summary>
    private static string FolderLabel(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return StringTable.GetText5();
        string trimmed = path.Trim().TrimEnd('\\', '/');
        string name = Path.GetFileName(trimmed);
        if (!string.IsNullOrEmpty(name)) return name;
        return trimmed;
    }

    public string DataFolder => AppSettings.Folder;

    public string UpdatesSummary => StringTable.GetText148();

    public ICommand InstallUpdateCommand { get; }
    public ICommand DismissUpdateCommand { get; }
    public ICommand CheckUpdatesNowCommand { get; }

    /// <summary>
    /// The banner needs a manifest and is hidden after dismissal, except while an install is
    /// running so the progress stays visible.
    /// </summary>
    public bool ShowUpdateBanner => update != null && (!dismissedUpdate || IsUpdating);

    public string UpdateTitle => update != null
        ? StringTable.GetText37() + update.Version + StringTable.GetText161()
        : StringTable.GetText5();

    public string UpdateNotes => update?.Notes ?? StringTable.GetText5();

    public string UpdateButtonText => update != null
        ? StringTable.GetText162() + update.Version
        : StringTable.GetText5();

    public string UpdateNotesTitle => update != null
        ? StringTable.GetText163() + update.Version
        : StringTable.GetText5();

    public string UpdateReleasedText
    {
        get
        {
            // The release date is parsed with the invariant culture. A missing or unparsable value
            // hides the text rather than throwing.
            if (update == null || !DateTime.TryParse(update.Released, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime released))
                return StringTable.GetText5();
            return StringTable.GetText164() + released.ToString(StringTable.GetText165(), CultureInfo.InvariantCulture);
        }
    }

    public bool IsUpdating
    {
        get => installing;
        private set
        {
            // Install state gates the install and check commands and the banner, so both the
            // banner notification and a requery follow a change.
            if (Set(ref installing, value, StringTable.GetText166()))
            {
                OnPropertyChanged(StringTable.GetText167());
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public double UpdateProgress
    {
        get => updateProgress;
        private set => Set(ref updateProgress, value, StringTable.GetText168());
    }

    public string UpdateStatus
    {
        get => updateStatus;
        private set => Set(ref updateStatus, value, StringTable.GetText169());
    }

    public string UpdateState
    {
        get => updateState;
        private set
        {
            // Two dependent properties are notified along with the state.
            if (Set(ref updateState, value, StringTable.GetText170()))
            {
                OnPropertyChanged(StringTable.GetText171());
                OnPropertyChanged(StringTable.GetText172());
            }
        }
    }

    public bool IsUpdateAvailable => updateState == StringTable.GetText173();

    /// <summary>
    /// Maps updateState to a headline. The available state also needs a manifest, otherwise it
    /// gives the GetText5 value. Any state not matched falls through to GetText181.
    /// </summary>
    public string UpdateHeadline
    {
        get
        {
            if (updateState == StringTable.GetText174()) return StringTable.GetText177();
            if (updateState == StringTable.GetText175()) return StringTable.GetText178();
            if (updateState == StringTable.GetText173())
                return update == null
                    ? StringTable.GetText5()
                    : StringTable.GetText37() + update.Version + StringTable.GetText179();
            if (updateState == StringTable.GetText176()) return StringTable.GetText180();
            return StringTable.GetText181();
        }
    }

    public string LastCheckedText
    {
        get
        {
            // The check time is stored in UTC and shown in local time. Nothing is shown before the
            // first successful check.
            if (settings.LastUpdateCheck is not DateTime checkedAt)
                return StringTable.GetText5();
            return StringTable.GetText182() + FormatTime(checkedAt.ToLocalTime());
        }
    }

    /// <summary>
    /// Appends one of two suffixes chosen by the hour. Example: 09:30 takes GetText185 and 14:00
    /// takes GetText184.
    /// </summary>
    private static string FormatTime(DateTime time)
    {
        return time.ToString(StringTable.GetText183(), CultureInfo.InvariantCulture)
               + (time.Hour < 12 ? StringTable.GetText185() : StringTable.GetText184());
    }

    /// <summary>
    /// Runs both the start-up and the manual check. State moves to checking, then to available,
    /// failed or up to date.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        // A second call during a check returns at once, which covers a manual click racing the
        // start-up check.
        if (checkingUpdates) return;
        checkingUpdates = true;
        CommandManager.InvalidateRequerySuggested();
        UpdateState = StringTable.GetText174();
        try
        {
            UpdateManifest? manifest = await UpdateService.CheckAsync(default);
            // The last-check time is saved only when the service reports the check succeeded, so
            // failed attempts do not advance it.
            if (!UpdateService.LastCheckFailed)
            {
                settings.LastUpdateCheck = DateTime.UtcNow;
                settings.Save();
                OnPropertyChanged(StringTable.GetText241());
            }
            // A new manifest replaces the held one and clears any dismissal, so a newer version
            // shows its banner again.
            if (manifest != null)
            {
                update = manifest;
                dismissedUpdate = false;
            }
            UpdateState = manifest != null ? StringTable.GetText173()
                : UpdateService.LastCheckFailed ? StringTable.GetText176()
                : StringTable.GetText175();
            // Re-notifies every update-related property at once because `update` is a plain field
            // with no setter of its own.
            foreach (string name in new[]
                     {
                         StringTable.GetText167(), StringTable.GetText242(), StringTable.GetText243(),
                         StringTable.GetText244(), StringTable.GetText245(), StringTable.GetText246(),
                         StringTable.GetText171()
                     })
                OnPropertyChanged(name);
        }
        finally
        {
            // Runs whether or not the service threw, so the check command is re-enabled either
            // way.
            checkingUpdates = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Downloads the installer with progress, launches it, waits 800 ms, then shuts the application
    /// down. It cannot be cancelled once started.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        // Repeats the command's checks in case the command was invoked without querying
        // CanExecute.
        if (update == null || IsBusy) return;
        IsUpdating = true;
        UpdateProgress = 0;
        UpdateStatus = StringTable.GetText260();
        try
        {
            var progress = new Progress<double>(ReportDownloadProgress);
            string installer = await UpdateService.DownloadAsync(update, progress, CancellationToken.None);
            UpdateStatus = StringTable.GetText261();
            UpdateService.RunInstaller(installer);
            await Task.Delay(800);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            IsUpdating = false;
            // An InvalidDataException's own message is shown. Any other failure gets a generic
            // text. IsUpdating is cleared so the user can retry.
            UpdateStatus = ex is InvalidDataException ? ex.Message : StringTable.GetText262();
            ShowToast(UpdateStatus);
        }
    }

    public bool ShowWhiteLabelTip => !settings.WhiteLabelTipSeen;

    public ICommand DismissTipCommand { get; }
    public ICommand TipShowMeCommand { get; }

    /// <summary>
    /// Persists the flag once. Later calls return early without saving.
    /// </summary>
    private void MarkTipSeen()
    {
        if (settings.WhiteLabelTipSeen) return;
        settings.WhiteLabelTipSeen = true;
        settings.Save();
        OnPropertyChanged(StringTable.GetText186());
    }

    /// <summary>
    /// Shows a message for 3.5 seconds. It clears the toast only if it still shows this message, so
    /// a newer toast is not wiped by an older timer. Example: toast A at 0 s and B at 1 s leaves B
    /// visible until 4.5 s.
    /// </summary>
    private async void ShowToast(string message)
    {
        Toast = message;
        await Task.Delay(3500);
        if (Toast == message)
            Toast = StringTable.GetText5();
    }

    /// <summary>
    /// Clipboard writes can throw when another process holds the clipboard. That failure becomes a
    /// toast instead of an error.
    /// </summary>
    private void Copy(string text, string message)
    {
        try
        {
            Clipboard.SetText(text);
            ShowToast(message);
        }
        catch (Exception)
        {
            ShowToast(StringTable.GetText187());
        }
    }

    /// <summary>
    /// Shell execution opens files, folders and URLs with their registered handlers. Failures are
    /// reported as a toast.
    /// </summary>
    private void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowToast(StringTable.GetText188() + ex.Message);
        }
    }

    /// <summary>
    /// Puts the report on the clipboard as a file drop, then tries the installed app's URL. If the
    /// app is missing or will not start, it falls back to the web URL. The toast and whether the
    /// folder is shown depend on whether the clipboard copy worked.
    /// </summary>
    private void ShareWhatsApp()
    {
        bool copied = false;
        try
        {
            // A failed copy is not fatal. copied stays false and the folder is shown later so the
            // user can attach the file by hand.
            Clipboard.SetFileDropList(new StringCollection { LastReportPath });
            copied = true;
        }
        catch (Exception)
        {
        }

        // If launching the app URL throws, the catch falls through to the web fallback below.
        if (WhatsAppInstalled())
        {
            try
            {
                Process.Start(new ProcessStartInfo(ShareMessage.WhatsAppAppUrl(shareMessage)) { UseShellExecute = true });
                ShowToast(copied ? StringTable.GetText190() : StringTable.GetText189());
                if (!copied)
                    ShowInFolder(LastReportPath);
                return;
            }
            catch (Exception)
            {
            }
        }

        // The web route always reveals the report in its folder, since the browser cannot take the
        // clipboard file drop.
        Open(ShareMessage.WhatsAppWebUrl(shareMessage));
        ShowInFolder(LastReportPath);
        ShowToast(StringTable.GetText191());
    }

    private static bool WhatsAppInstalled()
    {
        try
        {
            using RegistryKey? key = Registry.ClassesRoot.OpenSubKey(StringTable.GetText192());
            return key != null;
        }
        catch (Exception)
        {
            // A registry error counts as installed. The launch attempt is made, and if it throws,
            // the web fallback still applies.
            return true;
        }
    }

    private static void ShowInFolder(string path)
    {
        try
        {
            // Starts the GetText193 program with the path wrapped in GetText194 and GetText195.
            // Failures are ignored silently.
            Process.Start(StringTable.GetText193(), StringTable.GetText194() + path + StringTable.GetText195());
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Formats a byte count. Values below 1024 use a plain count, with a separate text for exactly
    /// 1. Larger values are divided by 1024 until under 1024 or the last unit is reached. Example:
    /// 1536 becomes 1.5 with units[0], and 5,000,000 becomes about 4.77 with units[1].
    /// </summary>
    public static string FormatBytes(long b)
    {
        if (b < 1024)
        {
            if (b != 1)
                return b.ToString(StringTable.GetText196()) + StringTable.GetText197();
            return StringTable.GetText198();
        }

        string[] units =
        {
            StringTable.GetText199(), StringTable.GetText200(), StringTable.GetText201(),
            StringTable.GetText202(), StringTable.GetText203()
        };
        // The do-while divides at least once, which is safe because b is at least 1024 here. unit
        // stops at the last index, so huge values stay in the largest unit.
        double size = b;
        int unit = -1;
        do
        {
            size /= 1024d;
            unit++;
        } while (size >= 1024d && unit < units.Length - 1);
        // Sizes of 100 or more use the GetText205 format and smaller sizes use GetText204, before
        // the separator and unit name.
        return (size >= 100d ? size.ToString(StringTable.GetText205()) : size.ToString(StringTable.GetText204()))
               + StringTable.GetText206() + units[unit];
    }

    private void ReportDownloadProgress(double fraction)
    {
        // The download reports a fraction that is scaled for the progress bar, so 0.42 becomes 42.
        // The status text formats the raw fraction with GetText215.
        UpdateProgress = fraction * 100d;
        UpdateStatus = StringTable.GetText214() + fraction.ToString(StringTable.GetText215());
    }
}
