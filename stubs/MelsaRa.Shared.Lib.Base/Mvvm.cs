// Stand-in for the maker's MelsaRa.Shared.Lib.Base: the Mvvm namespace that 008's MainWindow.xaml maps.
namespace MelsaRa.Shared.Lib.Base.Mvvm;

public static class MvvmNamespace
{
}
