// Stand-in for the maker's library MelsaRa.Shared.Lib.Products (product cards): a plain dialog listing the maker's other
// products by name. The newsletter sign-up is an online service this stand-in cannot reach, so it is not offered.
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Products.Catalog;

namespace MelsaRa.Shared.Lib.Products.Catalog
{
    /// <summary>One product of the maker.</summary>
    public record ProductEntry(string Id, string Name);

    public static class ProductCatalog
    {
        public static ProductEntry AppBuster { get; } = new("appbuster", "AppBuster");
        public static ProductEntry ShutUp10 { get; } = new("shutup10", "ShutUp10");
        public static ProductEntry DiskImage { get; } = new("diskimage", "DiskImage");
        public static ProductEntry Defrag { get; } = new("defrag", "Defrag");
        public static ProductEntry SafeErase { get; } = new("safeerase", "SafeErase");
        public static ProductEntry DiskRecovery { get; } = new("diskrecovery", "DiskRecovery");
        public static ProductEntry Syspectr { get; } = new("syspectr", "Syspectr");
    }
}

namespace MelsaRa.Shared.Lib.Products.Controls.ProductCards
{
    public enum ProductCardsPresentation { All, Narrow }

    public static class ProductCardCatalog
    {
        public static IReadOnlyList<ProductEntry> Cards(params ProductEntry[] products) => products;
    }

    public static class ProductCardsControl
    {
        /// <summary>What the cards dialog shows; <paramref name="sourceId"/> names the program that opens it.</summary>
        public class ProductCardsData(string sourceId)
        {
            public string SourceId { get; } = sourceId;
            public ProductCardsPresentation Presentation { get; set; }
            public string? Title { get; set; }
            public string? Text { get; set; }
            public ProductEntry? AppEntry { get; set; }
            public bool IsNewsletterSubscribed { get; set; }
            public Action? OnNewsletterSubscribed { get; set; }
            public IReadOnlyList<ProductEntry> Cards { get; set; } = [];
        }
    }

    public class ProductCardsDialog : Window
    {
        private readonly CheckBox? _DoNotShow;

        public ProductCardsDialog(ProductCardsControl.ProductCardsData data)
        {
            Title = data.Title ?? string.Empty;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var panel = new StackPanel { Margin = new Thickness(16) };
            if (!string.IsNullOrEmpty(data.Text)) panel.Children.Add(new TextBlock { Text = data.Text, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 });
            foreach (ProductEntry card in data.Cards.Where(c => c != data.AppEntry))
                panel.Children.Add(new TextBlock { Text = "• " + card.Name, Margin = new Thickness(0, 4, 0, 0) });

            // Only the browse layout asks whether to show the cards again.
            DoNotShowAgainOffered = data.Presentation == ProductCardsPresentation.All;
            if (DoNotShowAgainOffered)
            {
                _DoNotShow = new CheckBox { Content = "Do not show again", Margin = new Thickness(0, 12, 0, 0) };
                panel.Children.Add(_DoNotShow);
            }
            var close = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += (_, _) => DialogResult = true;
            panel.Children.Add(close);
            Content = panel;
        }

        public bool DoNotShowAgainOffered { get; }

        public bool DoNotShowAgain => _DoNotShow?.IsChecked == true;
    }
}
