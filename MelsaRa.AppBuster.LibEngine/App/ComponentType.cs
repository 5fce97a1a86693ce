namespace MelsaRa.AppBuster.LibEngine.App;

///<summary>What kind of component a package is; flags so that filters can combine kinds.</summary>
[Flags]
public enum ComponentType
{
    None = 0,
    All = ~0
}
