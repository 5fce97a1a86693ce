namespace MelsaRa.AppBuster.LibEngine.App;

///<summary>Processor architecture of a Store package.</summary>
public enum PackagePlatform
{
    None
}
