using System.IO;
using System.Net.Http;
using System.Text;
using App.Resources;
using PriroVel.Report.Core;

namespace InstallReporting;

/// <summary>
/// One silent anonymous install ping per machine. Only the app version and the OS version
/// are sent. A marker file is written once the server has answered, so the ping is not
/// repeated. Runs on a background thread and never blocks or fails the app.
/// </summary>
internal static class InstallPing
{
    private static readonly string _marker = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetText14(), StringTable.GetText2(), StringTable.GetText30());

    public static void PingInBackground()
    {
        // Fire and forget. The task is discarded, and PingAsync catches every exception, so
        // nothing surfaces unobserved.
        _ = Task.Run(PingAsync);
    }

    private static async Task PingAsync()
    {
        try
        {
            var endpoint = Environment.GetEnvironmentVariable(StringTable.GetText216());
            // An empty environment value counts as unset, and the built-in endpoint is used.
            if (endpoint is not { Length: > 0 }) endpoint = null;
            // The marker check makes the ping happen at most once per machine. It sits under
            // local, not roaming, application data.
            if (File.Exists(_marker)) return;                    // already pinged this machine
            var os = Environment.OSVersion.Version;
            var body = StringTable.GetText217() + AppInfo.Version + StringTable.GetText218() + os.Major
                + StringTable.GetText219() + os.Minor + StringTable.GetText219() + os.Build + StringTable.GetText220();
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.GetText33() + AppInfo.Version);
            using var resp = await http.PostAsync(endpoint ?? StringTable.GetText221(),
                new StringContent(body, Encoding.UTF8, StringTable.GetText222()));
            var code = (int)resp.StatusCode;
            // The marker is written on success and on client errors other than 429, since retrying
            // those would not help. Server errors, 429 and network failures leave no marker, so
            // the next start tries again.
            if (resp.IsSuccessStatusCode || code is >= 400 and < 500 and not 429)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_marker));
                File.WriteAllText(_marker, DateTime.UtcNow.ToString(StringTable.GetText223()));
            }
        }
        catch (Exception) { /* analytics must never surface a failure */ }
    }
}
