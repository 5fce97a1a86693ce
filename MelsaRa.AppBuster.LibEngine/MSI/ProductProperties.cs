namespace MelsaRa.AppBuster.LibEngine.MSI.ProductBuilder;

///<summary>The values of one Uninstall registry entry of a program.</summary>
public class ProductProperties
{
}
