namespace PriroVel.Report.App.Services;

/// <summary>
/// Client-side product analytics hook. The assembly ships opted out:
/// <see cref="Available"/> is false and every method does nothing.
/// </summary>
public static class Analytics
{
    public const string ProductId = "DCS-FOLDER-SNAPSHOT";
    public const string ClientKey = "YOUR_ANALYTICS_CLIENT_KEY";

    /// <summary>
    /// Every member is a constant no-op, so callers can invoke them without checks and nothing is
    /// ever collected or sent.
    /// </summary>
    public static bool Available => false;
    public static bool NeedsConsent => false;
    public static bool Enabled => false;
    public static string InstallationId => null;
    /// <summary>
    /// An empty list rather than null, so callers can enumerate it directly.
    /// </summary>
    public static IReadOnlyList<(DateTimeOffset TsUtc, string Event, string Payload)> Sent => Array.Empty<(DateTimeOffset, string, string)>();
    public static void Start(string dataDirectory = null) { }
    public static void SetConsent(bool on) { }
    /// <summary>
    /// Reports false because no data is ever held to delete.
    /// </summary>
    public static Task<bool> DeleteMyDataAsync() => Task.FromResult(false);
    public static void Flush() { }
    public static void Shutdown() { }
    public static void ReportCreated(bool encrypted, bool whiteLabel, long files) { }
}
