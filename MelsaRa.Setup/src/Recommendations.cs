/*
 * Picks up to three products from an embedded catalog to suggest on the finish page, in the order
 * a semicolon- or comma-separated list names them. A product is skipped when any of its MSI
 * upgrade codes matches an installed product. Each pick becomes a Recommendation with localized
 * texts, a pack icon URI and a link tagged with campaign parameters. Nothing is shown when the
 * current culture has no translated texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace MelsaRa.Setup
{
    // A product offered on the end page as long as it is not installed (detection by
    // upgrade code).
    public sealed class Recommendation
    {
        public Recommendation(string id, string name, string iconUri, string url)
        {
            Id = id;
            Name = name;
            // A missing headline text falls back to the product name from the catalog.
            Title = Loc.TryGet("Recommend_" + id + "_Headline") ?? name;
            Text = Loc.Get("Recommend_" + id + "_Text");
            ShortText = Loc.Get("Recommend_" + id + "_Short");
            IconUri = iconUri;
            Url = url;
            AccessibleName = name + ", " + Loc.Get("RecommendLearnMore");
        }
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Title { get; private set; }
        public string Text { get; private set; }
        public string ShortText { get; private set; }
        public string IconUri { get; private set; }
        public string Url { get; private set; }
        public string AccessibleName { get; private set; }
        /// <summary>
        /// Assigned after construction from within the assembly.
        /// </summary>
        public RelayCommand OpenCommand { get; internal set; }
    }

    // Selects catalog products that are not installed; the caller may replace the detection.
    public static class Recommendations
    {
        private const string CatalogResource = "MelsaRa.Setup.Recommendations.xml";
        private const string IconBase = "pack://application:,,,/MelsaRa.Setup;component/Assets/Recommend/";
        public const int MaxCount = 3;

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiEnumRelatedProducts(string upgradeCode, int reserved, int index, System.Text.StringBuilder productCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfo(string productCode, string property, System.Text.StringBuilder value, ref int length);

        public static IList<Recommendation> Select(string list, int count, string source, Action<string> log,
            Func<IEnumerable<Guid>, string> isInstalled = null)
        {
            var selected = new List<Recommendation>();
            // An empty list or a count below one returns an empty list without loading the
            // catalog.
            if (String.IsNullOrWhiteSpace(list) || count < 1) { return selected; }
            // Without translated texts for the current culture no recommendations are shown.
            if (!Loc.IsTranslated("RecommendLearnMore"))
            {
                if (log != null) { log("Recommendations: no texts for " + Loc.Culture.Name + ", none shown."); }
                return selected;
            }
            // A caller-supplied function replaces the Windows Installer check; any non-null result
            // means the product is installed.
            isInstalled = isInstalled ?? InstalledProduct;
            var catalog = LoadCatalog();
            count = Math.Min(count, MaxCount); // The panel has three slots.

            // For example, the list "A, B;C,D" with count 5 is clamped to 3; if B is installed,
            // the result is A, C, D in list order.
            foreach (var entry in list.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
            {
                XElement product;
                if (!catalog.TryGetValue(entry, out product))
                {
                    if (log != null) { log("Recommendations: '" + entry + "' is not in Recommendations.xml."); }
                    continue;
                }
                // A product may name several Msi upgrade codes, and any one of them being
                // installed skips the product.
                var upgradeCodes = product.Elements("Msi").Select(m => Guid.Parse((string)m.Attribute("UpgradeCode"))).ToList();
                var installed = isInstalled(upgradeCodes);
                if (installed != null)
                {
                    if (log != null) { log("Recommendations: " + entry + " is installed (" + installed + "), skipped."); }
                    continue;
                }
                if (log != null) { log("Recommendations: " + entry + " is not installed, recommended."); }
                selected.Add(new Recommendation(entry, (string)product.Attribute("Name"), IconBase + (string)product.Attribute("Icon"), LinkFor((string)product.Attribute("Url"), entry, source)));
                // Stops as soon as count products are picked, so later entries are never checked.
                if (selected.Count == count) { break; }
            }
            return selected;
        }

        private static Dictionary<string, XElement> LoadCatalog()
        {
            // Product ids compare case-insensitively; two products with the same Id make
            // ToDictionary throw.
            using (var stream = typeof(Recommendations).Assembly.GetManifestResourceStream(CatalogResource))
            {
                return XDocument.Load(stream).Root.Elements("Product")
                    .ToDictionary(p => (string)p.Attribute("Id"), StringComparer.OrdinalIgnoreCase);
            }
        }

        private static string LinkFor(string url, string id, string source)
        {
            // Only German gets its own language value; every other culture gets "en".
            var lang = Loc.Culture.TwoLetterISOLanguageName == "de" ? "de" : "en";
            // The parameters start with '&' when the URL already has a query and with '?'
            // otherwise; a null source is sent as "unknown".
            var sep = url.IndexOf('?') >= 0 ? "&" : "?";
            return url.Replace("{lang}", lang) + sep +
                "utm_source=setup&utm_medium=" + Uri.EscapeDataString(source ?? "unknown") +
                "&utm_campaign=recommendation&utm_content=" + Uri.EscapeDataString(id);
        }

        // First installed product "{ProductCode} {VersionString}" found by upgrade code, or null.
        public static string InstalledProduct(IEnumerable<Guid> upgradeCodes)
        {
            foreach (var code in upgradeCodes)
            {
                var product = new System.Text.StringBuilder(39); // 38 chars plus terminator
                // Passes the upgrade code in braced uppercase form. Index 0 asks for the first
                // related product, and any nonzero result moves on to the next code.
                if (MsiEnumRelatedProducts(code.ToString("B").ToUpperInvariant(), 0, 0, product) != 0) { continue; }
                var version = new System.Text.StringBuilder(64);
                var length = version.Capacity;
                MsiGetProductInfo(product.ToString(), "VersionString", version, ref length);
                // Joins the product code and whatever version text MsiGetProductInfo filled in,
                // separated by a space.
                return String.Format(CultureInfo.InvariantCulture, "{0} {1}", product, version);
            }
            return null;
        }
    }
}
