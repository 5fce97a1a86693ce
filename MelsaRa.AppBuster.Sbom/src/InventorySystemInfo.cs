/*
 * Holds the computer name and operating system details as strings, which stay null if never
 * initialized.
 */
namespace MelsaRa.AppBuster.Sbom;

public sealed record InventorySystemInfo()
{
    public string ComputerName { get; init; }
    public string OsName { get; init; }
    public string OsVersion { get; init; }
    public string OsDisplayVersion { get; init; }
    public string OsArchitecture { get; init; }
}
