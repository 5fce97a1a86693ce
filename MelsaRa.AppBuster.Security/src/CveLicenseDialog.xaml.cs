/*
 * Shows the license text supplied with the CVE database library in a resizable, scrolling window.
 * Its maximum size is bound to the screen's work area, and ShowFor opens it modally, owned by the
 * caller's window.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using MelsaRa.AppBuster.CveDb;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.AppBuster.Security
{
    /// <summary>Shows the license of the CVE data.</summary>
    public partial class CveLicenseDialog : Window
    {
        [SuppressMessage("Style", "IDE0060:Unused private method (Visual-Studio-Constructor)")]
        public CveLicenseDialog()
        {
            InitializeComponent();
            // Line endings are normalised to \n and trailing whitespace is trimmed, so no blank
            // tail follows the text.
            LicenseText.Text = CveDatabase.LicenseText.Replace("\r\n", "\n").TrimEnd();
            // The window size comes from its content; this bounds it so it always fits
            // the screen (resizable), share of the work area, floors kept for usability.
            var area = SystemParameters.WorkArea;
            // For example, a work area 1920 wide gives a MaxWidth of 1728; below about 533 pixels
            // the 480 floor applies.
            MaxWidth = Math.Max(480, area.Width * 0.9);
            MaxHeight = Math.Max(320, area.Height * 0.85);
            this.CenterWindow();
        }

        /// <summary>Opens the license, centered on the window it is opened from.</summary>
        public static void ShowFor(DependencyObject from)
            => new CveLicenseDialog { Owner = Window.GetWindow(from) }.ShowDialog();

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
