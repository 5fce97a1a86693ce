using System.Collections.ObjectModel;

namespace MelsaRa.AppBuster.LibEngine.App;

///<summary>The installed programs and Store apps.</summary>
public class AppPackageList : Collection<AppPackage>
{
}
