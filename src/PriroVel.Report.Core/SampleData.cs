/*
 * Builds an invented accounting folder tree with generated files, entirely in memory. Local
 * helpers add folders and files to one list, and a seeded random generator supplies the sizes and
 * times.
 */
namespace PriroVel.Report.Core;

/// <summary>
/// Invented content that never identifies an actual customer, used instead of real data
/// for a walkthrough or an evaluation.
/// </summary>
public static class SampleData
{
    /// <summary>
    /// Returns a new ReportDetails on each access.
    /// </summary>
    public static ReportDetails Details => new()
    {
        Title = "Sample Data Library",
        Description = "A walkthrough of the report. Every name, figure and company here is invented.",
    };

    /// <summary>Builds the scan without ever touching the filesystem.</summary>
    public static ScanResult Build()
    {
        var folders = new List<ScannedFolder>();
        var day = new DateTimeOffset(2019, 1, 1, 10, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        // The fixed seed makes the output repeatable, but only while the calls below keep their
        // order, since each one draws from this single generator.
        var random = new Random(2024);

        // Returns the new folder's index in the list, which later calls use as its parent; -1
        // marks the root.
        int add(string name, int parent)
        {
            // Modified falls up to 150,000,000 seconds, about four and three-quarter years, after
            // the base time.
            folders.Add(new ScannedFolder { Name = name, Parent = parent, Modified = day + random.Next(150000000) });
            return folders.Count - 1;
        }

        // Numbers files from 1 to count, and each size is drawn from low inclusive to high
        // exclusive.
        void files(int folder, string pattern, int count, long low, long high)
        {
            for (var i = 1; i <= count; i++)
                folders[folder].Files.Add(new ScannedFile(string.Format(pattern, i), random.NextInt64(low, high), day + random.Next(150000000)));
        }

        var root = add("Accounting", -1);
        var budgets = add("Budgets", root);
        var clients = add("Client Records", root);
        var invoices = add("Invoices", root);
        var reports = add("Reports", root);

        int year(int value) => add(value.ToString(), budgets);

        var years = Enumerable.Range(2019, 6).Select(year).ToArray();
        var archive = add("Archived Documents", clients);
        var pending = add("Pending Review", clients);
        var audit = add("Audit File", invoices);

        // The six years get 40, 52, 64, 76, 88 and 100 ledgers in turn.
        for (var i = 0; i < years.Length; i++)
            files(years[i], "Monthly Ledger " + (2019 + i) + " {0:00}.xlsx", 40 + i * 12, 1_200_000, 6_500_000);

        files(budgets, "Operating Budget FY{0}.xlsx", 12, 300_000, 2_000_000);
        files(archive, "Closed Matter {0:0000}.pdf", 24, 40_000, 900_000);
        files(archive, "Retainer Agreement {0}.docx", 8, 30_000, 400_000);
        files(archive, "Identity Documents Sample {0}.pdf", 6, 25_000, 300_000);
        files(archive, "Supporting File Bundle {0}.zip", 3, 2_000_000, 12_000_000);
        files(pending, "Intake Form {0}.pdf", 15, 15_000, 90_000);
        files(pending, "Site Photograph {0}.jpg", 5, 100_000, 800_000);
        files(audit, "Client Statement {0:000}.pdf", 18, 40_000_000, 900_000_000);
        // The pattern has no {0}, so all 30 files share one name.
        files(reports, "Quarterly Survey Data.xlsx", 30, 3_000_000, 9_000_000);
        files(clients, "Response Recording {0}.mov", 1, 1_500_000_000, 2_500_000_000);
        files(root, "Billing Cycle Statement {0}.pdf", 2, 200_000_000, 900_000_000);

        return new ScanResult { Folders = folders };
    }
}
