/*
 * Offers the opt-in prompt for the vulnerability check and the settings page that switches it. Ask
 * shows a customized message box with Activate and Not now buttons, a do-not-ask checkbox and an
 * icon loaded from this assembly's resources, then reduces the result to two flags.
 * CreateSettingsPage wraps a caller-supplied getter and setter in a single toggle, so the stored
 * value stays with the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.AppBuster.Security.Properties;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Settings;

namespace MelsaRa.AppBuster.Security
{
    /// <summary>
    /// Frage und Einstellung zur Sicherheitsprüfung.
    /// </summary>
    public static class CveCheck
    {
        private const string IconUri = "pack://application:,,,/MelsaRa.AppBuster.Security;component/Resources/security-check-56.png";

        /// <summary>
        /// Fragt, ob die Sicherheitsprüfung eingeschaltet werden soll
        /// (Aktivieren/Nicht jetzt plus „Nicht mehr fragen“). „Nicht mehr fragen“
        /// zählt nur, wenn die Prüfung nicht aktiviert wird.
        /// </summary>
        public static (bool Activate, bool NeverAsk) Ask()
        {
            // Activate sits on Button2 and is the default button. Not now sits on Button3 and is
            // the cancel button, so dismissing the dialog counts as not activating.
            MessageBoxEx.MessageBoxButtonOverride options = new()
            {
                Button2 = Resources.CveCheck_Button_Activate,
                Button3 = Resources.CveCheck_Button_NotNow,
                DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
                CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
                CheckBoxText = Resources.CveCheck_DoNotAsk,
                IconTemplate = CveCheck.IconTemplate(),
            };

            (MessageBoxResult result, bool check) = MessageBoxEx.Show(
                Resources.CveCheck_Question,
                Resources.CveCheck_Title,
                options,
                MessageBoxImage.Question,
                true,
                false);

            // Only a Yes result activates. NeverAsk is true only without activation and with the
            // checkbox ticked. Not now plus a tick gives (false, true); Activate plus a tick gives
            // (true, false).
            bool activate = result == MessageBoxResult.Yes;
            return (activate, !activate && check);
        }

        /// <summary>
        /// Die Seite der Sicherheitsprüfung im Einstellungsfenster: eine Erklärung
        /// und der Schalter für die Prüfung.
        /// </summary>
        public static SettingsPage CreateSettingsPage(Func<bool> getter, Action<bool> setter)
        {
            SettingsPage page = new(
                "security",
                Resources.CveCheck_Settings_Page,
                CveCheck.SettingsGlyph);

            page.AddParagraph(Resources.CveCheck_Settings_Info);
            // The toggle reads and writes only through the supplied getter and setter; this method
            // stores nothing itself.
            page.AddGroup(new SettingsToggle
            {
                Key = "security.cvecheck",
                Title = Resources.CveCheck_Setting,
                Description = Resources.CveCheck_Setting_Hint,
                Getter = getter,
                Setter = setter,
            });
            return page;
        }

        /// <summary>Symbol-Glyph für die Kategorie dieser Seite.</summary>
        private static readonly string SettingsGlyph = '\uE730'.ToString();

        /// <summary>Die Vorlage für das Symbol im Bestätigungsfenster.</summary>
        private static DataTemplate IconTemplate()
        {
            // The BitmapImage is created once per call and shared by every Image the template
            // produces. Uniform stretch keeps the icon's aspect ratio, and high-quality scaling
            // keeps it smooth when resized.
            FrameworkElementFactory icon = new(typeof(Image));
            icon.SetValue(Image.SourceProperty, new BitmapImage(new Uri(IconUri, UriKind.Absolute)));
            icon.SetValue(Image.StretchProperty, Stretch.Uniform);
            icon.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);

            return new DataTemplate
            {
                VisualTree = icon,
            };
        }
    }
}
