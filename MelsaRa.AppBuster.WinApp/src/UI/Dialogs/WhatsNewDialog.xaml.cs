/*
 * Shows a release's feature cards in two lists, general features and an optional edition section,
 * both rendered from one card template. WhatsNewItem carries a card's content plus the visibility
 * and automation values that template binds to. Before binding, the dialog marks the first general
 * card that has an action as primary. A card button stores its item in Chosen and closes the
 * dialog; the dialog itself never runs Action.
 */
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.AppBuster.WinApp.Globals;

namespace MelsaRa.AppBuster.WinApp.UI.Dialogs
{
    /// <summary>
    /// One feature card of the dialog that shows what is new after an update.
    /// </summary>
    public sealed class WhatsNewItem
    {
        public WhatsNewItem(string key, ImageSource icon, string title, string text,
            string menuPath, string? actionLabel = null, Action? action = null)
        {
            Key = key;
            Icon = icon;
            Title = title;
            Text = text;
            MenuPath = menuPath;
            ActionLabel = actionLabel;
            Action = action;
        }

        public string Key { get; }
        public ImageSource Icon { get; }
        public string Title { get; }
        public string Text { get; }

        /// <summary>Where the recommended action lives in the menus.</summary>
        public string MenuPath { get; }

        /// <summary>The recommended action, e.g. "Uninstall"; null when there is none.</summary>
        public string? ActionLabel { get; }

        /// <summary>Runs the recommended action; null when there is none.</summary>
        public Action? Action { get; }

        /// <summary>
        /// True for the first card that names an action: only that one gets the filled
        /// button, so that it is clear which action is the recommended one.
        /// </summary>
        public bool IsPrimary { get; internal set; }

        /// <summary>
        /// For a card with an action label, exactly one of the template's two buttons shows, chosen
        /// by IsPrimary. A card without a label shows neither.
        /// </summary>
        public Visibility PrimaryVisibility =>
            ActionLabel != null && IsPrimary ? Visibility.Visible : Visibility.Collapsed;

        public Visibility StandardVisibility =>
            ActionLabel != null && !IsPrimary ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>The card's automation name; "{ActionLabel}: {Title}" reads best when the card is read out.</summary>
        public string ActionName => ActionLabel + ": " + Title;

        /// <summary>
        /// With Key "X" this yields "WhatsNewDialog.Card.X.Try", so the key is what tells cards'
        /// automation ids apart.
        /// </summary>
        public string ActionAutomationId => "WhatsNewDialog.Card." + Key + ".Try";
    }

    /// <summary>
    /// Shows what is new after an update, as feature cards, with a link to all changes.
    /// </summary>
    public partial class WhatsNewDialog : Window
    {
        public WhatsNewDialog(string heading, IReadOnlyList<WhatsNewItem> features,
            string? editionHeading, IReadOnlyList<WhatsNewItem> editionFeatures, string allChanges)
        {
            InitializeComponent();

            Title = heading;
            Heading.Text = heading;
            AllChangesText.Text = allChanges;

            // Only one filled button, so that it is clear which action is the recommended one
            foreach (var item in features)
            {
                // IsPrimary is set before ItemsSource is assigned because the item raises no
                // change notifications. Edition cards are never marked, so they always get the
                // standard button.
                if (item.ActionLabel != null)
                {
                    item.IsPrimary = true;
                    break;
                }
            }

            FeatureCards.ItemsSource = features;

            // The edition section only when there are any edition features in this release
            if (editionHeading != null && editionFeatures.Count > 0)
            {
                EditionHeading.Text = editionHeading;
                EditionCards.ItemsSource = editionFeatures;
                EditionSection.Visibility = Visibility.Visible;
            }

            // The body scrolls when the cards do not fit in the screen
            MaxHeight = SystemParameters.WorkArea.Height * 0.95;

            this.CenterWindow();
        }

        /// <summary>The card whose button was used, or null when the dialog was closed.</summary>
        public WhatsNewItem? Chosen { get; private set; }

        private void CardButton_Click(object sender, RoutedEventArgs e)
        {
            // Each button's Tag is bound to its card item. If the sender or its Tag is anything
            // else, Chosen becomes null.
            Chosen = (sender as Button)?.Tag as WhatsNewItem;
            Close();
        }

        private void AllChangesLink_Click(object sender, RoutedEventArgs e)
        {
            // Opens the change log but leaves the dialog open.
            Globals.SharedGlobals.OpenChangeLog();
        }
    }
}
