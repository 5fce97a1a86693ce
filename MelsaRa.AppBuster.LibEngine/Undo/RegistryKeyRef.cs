using Microsoft.Win32;

namespace MelsaRa.AppBuster.LibEngine.Undo;

///<summary>A registry key by hive, view and path below the hive.</summary>
public sealed record RegistryKeyRef(RegistryHive Hive, RegistryView View, string Path)
{
    public override string ToString() => Hive + "\\" + Path + (View == RegistryView.Default ? "" : " (" + View + ")");
}
