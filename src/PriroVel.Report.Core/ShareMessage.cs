namespace PriroVel.Report.Core;

/// <summary>
/// The text the app offers when a report is sent on.
///
/// WhatsApp takes a single text and nothing else, so the wording, what to tell
/// the recipient and the instruction that travels with it all have to live in it.
/// </summary>
public static class ShareMessage
{
    /// <summary>The default message, naming what is being sent, its size and a way to open it.</summary>
    public static string ForReport(string title, long files, string size, string password, string company)
    {
        // Files is pluralised only for exactly one, so 1 becomes "1 file" and 0 becomes "0 files".
        var lines = new List<string>
        {
            "Please find attached the folder summary report.",
            "",
            string.IsNullOrWhiteSpace(title) ? "This report summarises a folder." : $"“{title.Trim()}” is attached. It summarises a folder.",
            $"{files:N0} file{(files == 1 ? "" : "s")} in {size}",
            "",
            "Open the HTML file in any web browser to browse it — no installation is needed.",
        };

        if (!string.IsNullOrEmpty(password))
        {
            lines.Add("");
            // Only the fact that a password is needed goes into the message; the password itself is sent separately.
            lines.Add("The report is encrypted. Its download button asks for a password, which is required to open it and is sent separately.");
        }
        if (!string.IsNullOrWhiteSpace(company))
        {
            lines.Add("");
            lines.Add("Prepared by");
            lines.Add(company.Trim());
        }
        // Lines are joined with "\n" only, and empty strings produce the blank separating lines.
        return string.Join("\n", lines);
    }

    /// <summary>The deep link that opens the installed WhatsApp app.</summary>
    public static string WhatsAppAppUrl(string text) =>
        "whatsapp://send?text=" + Uri.EscapeDataString(text);

    /// <summary>The web form, used when WhatsApp is not installed.</summary>
    public static string WhatsAppWebUrl(string text) =>
        "https://wa.me/?text=" + Uri.EscapeDataString(text);
}
