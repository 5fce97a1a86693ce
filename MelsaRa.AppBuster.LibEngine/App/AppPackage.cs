namespace MelsaRa.AppBuster.LibEngine.App;

///<summary>One installed program or Store app.</summary>
public class AppPackage
{
}
