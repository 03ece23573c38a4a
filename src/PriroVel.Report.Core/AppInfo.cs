/*
 * Exposes the product name and the build version from the assembly's informational version, cut at
 * any '+', or 0.0.0 when absent.
 */
using System.Reflection;

namespace PriroVel.Report.Core;

/// <summary>Identifies the running build.</summary>
public static class AppInfo
{
    public const string Product = "Folder Snapshot";
    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0]
        ?? "0.0.0";
}
