// Stand-in for the maker's library MelsaRa.Shared.Lib.UI (support): window placement, formatted text, automation hints, titles, byte sizes.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelsaRa.Shared.Lib.UI.Support
{
    public static class WindowEx
    {
        /// <summary>Centers a window on its owner, or on the screen's work area when it has none.</summary>
        public static void CenterWindow(this Window window)
        {
            if (window.Owner != null)
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            else
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>Centers a window on its owner; with <paramref name="activeWindowAsOwner"/> the active window becomes the owner when none is set.</summary>
        public static void CenterOnOwner(Window window, bool activeWindowAsOwner)
        {
            if (window.Owner == null && activeWindowAsOwner && Application.Current != null)
            {
                Window? active = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != window);
                if (active != null) window.Owner = active;
            }
            CenterWindow(window);
        }
    }

    public static class TextBlockHelper
    {
        private static readonly Regex Bold = new(@"\*\*(.+?)\*\*|<b>(.+?)</b>", RegexOptions.Singleline);

        /// <summary>Fills a text block from text in which **bold** or &lt;b&gt;bold&lt;/b&gt; parts are set in bold.</summary>
        public static void SetFormattedText(this TextBlock textBlock, string text)
        {
            textBlock.Inlines.Clear();
            int at = 0;
            foreach (Match m in Bold.Matches(text ?? string.Empty))
            {
                if (m.Index > at) textBlock.Inlines.Add(new Run(text!.Substring(at, m.Index - at)));
                textBlock.Inlines.Add(new System.Windows.Documents.Bold(new Run(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)));
                at = m.Index + m.Length;
            }
            if (text != null && at < text.Length) textBlock.Inlines.Add(new Run(text.Substring(at)));
        }
    }

    public static class AutomationHelper
    {
        /// <summary>Puts a state text on an element where UI automation reads it (ItemStatus).</summary>
        public static void SetState(DependencyObject element, string state) =>
            AutomationProperties.SetItemStatus(element, state);

        /// <summary>Asks screen readers to read a text out, through the peer of the active window.</summary>
        public static void Announce(string text)
        {
            if (string.IsNullOrEmpty(text) || Application.Current == null) return;
            Window? window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
            if (window == null) return;
            var peer = UIElementAutomationPeer.FromElement(window) ?? UIElementAutomationPeer.CreatePeerForElement(window);
            peer?.RaiseNotificationEvent(AutomationNotificationKind.Other, AutomationNotificationProcessing.ImportantMostRecent, text, "Announce");
        }

        /// <summary>Asks screen readers to read out the text of a text block.</summary>
        public static void Announce(TextBlock textBlock) => Announce(textBlock.Text);

        /// <summary>Gives each item container of a list an automation id and name made from its item.</summary>
        public static void ApplyToContainers(ItemsControl list, Func<object, string?> automationId, Func<object, string?> name)
        {
            void Apply()
            {
                foreach (object item in list.Items)
                {
                    if (list.ItemContainerGenerator.ContainerFromItem(item) is not DependencyObject container) continue;
                    if (automationId(item) is { } id) AutomationProperties.SetAutomationId(container, id);
                    if (name(item) is { } text) AutomationProperties.SetName(container, text);
                }
            }

            Apply();
            list.ItemContainerGenerator.StatusChanged += (_, _) =>
            {
                if (list.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated) Apply();
            };
        }
    }

    public static class Title
    {
        /// <summary>The window title: the application name, marked when running as administrator.</summary>
        public static string GetApplicationTitle(string applicationName, bool isAdministrator) =>
            isAdministrator ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.ApplicationName_Admin, applicationName) : applicationName;
    }
}

namespace MelsaRa.Shared.Lib.UI.Converter
{
    public static class Converter
    {
        private static readonly string[] Units = ["Bytes", "KB", "MB", "GB", "TB", "PB"];

        /// <summary>Gives a byte count in the largest unit below 1024 with the given decimals; null for a negative count.</summary>
        public static string? ConvertBytes(long bytes, int decimals, bool withUnit)
        {
            if (bytes < 0) return null;
            double value = bytes;
            int unit = 0;
            while (value >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            string number = value.ToString(unit == 0 ? "N0" : "N" + decimals, CultureInfo.CurrentCulture);
            return withUnit ? number + " " + Units[unit] : number;
        }
    }
}
