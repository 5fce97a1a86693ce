// Stand-in for the maker's MelsaRa.Shared.Lib.Base: the Mvvm namespace that WinApp's MainWindow.xaml maps.
namespace MelsaRa.Shared.Lib.Base.Mvvm;

public static class MvvmNamespace
{
}
