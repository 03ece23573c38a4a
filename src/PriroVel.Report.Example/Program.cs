/*
 * Generates an HTML report for the folder given on the command line, titles it with that folder's
 * name, encrypts it only when a third argument gives a password, then prints the counts the writer
 * returns.
 */
using PriroVel.Report.Core;

// Writes a report of a folder: <folder> <output.html> [password]
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: <folder> <output.html> [password]");
    return 1;
}

var result = ReportWriter.Generate(new ReportOptions
{
    SourceFolder = args[0],
    OutputFile = args[1],
    Details = new ReportDetails { Title = new DirectoryInfo(args[0]).Name },
    Password = args.Length > 2 ? args[2] : null,
});
Console.WriteLine($"{result.OutputFile}: {result.Folders} folders, {result.Files} files, {result.Bytes} bytes, "
    + $"{result.UnreadableFolders} unreadable, report {result.ReportBytes} bytes, protected: {result.Protected}");
return 0;
