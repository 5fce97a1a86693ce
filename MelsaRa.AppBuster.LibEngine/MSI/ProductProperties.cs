using Microsoft.Win32;

namespace MelsaRa.AppBuster.LibEngine.MSI.ProductBuilder;

///<summary>Bitness of a program's Uninstall entry, from the registry view it was found in.</summary>
public enum ArchitectureTypes
{
    X86,
    X64
}

///<summary>The values of one Uninstall registry entry of a program.</summary>
public class ProductProperties
{
    public string? Version { get; set; }
    public string? DisplayIcon { get; set; }
    ///<summary>The program's web page (URLInfoAbout).</summary>
    public string? UrlInfoAbout { get; set; }
    public RegistryHive? SourceHive { get; set; }
    ///<summary>Path of the Uninstall entry below its hive, e.g. SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{GUID}.</summary>
    public string? SourceKeyPath { get; set; }
    public ArchitectureTypes ArchitectureType { get; set; }
}
