/*
 * Drives a WPF status strip with four zones laid out left to right (app counts, data freshness,
 * monitoring and current activity), plus a homepage link and an update pill docked on the right.
 * Each Set method writes its zone's text, tooltip and automation help text, collapses the zone
 * when the text is empty, then recomputes all separators, so callers may update zones in any
 * order. Activities are kept as a keyed list, and the strip shows the value of the last entry.
 * Clicks on the links are only forwarded as the ShowAllRequested and MonitoringClicked events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.Shared.Lib.Products.Controls.AppUpdate;
using MelsaRa.AppBuster.WinApp.Globals;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
	// The window status strip: counts, data state, monitoring and activity. Each zone collapses
	// when its content is empty, so the strip reads as whatever is relevant.
	public partial class StatusBarControl : System.Windows.Controls.UserControl
	{
		public StatusBarControl()
		{
			InitializeComponent();
			// The pill's item starts collapsed in XAML; from here on it follows the pill's
			// IsActive each time that value changes.
			UpdatePill.IsActiveChanged += ( _, _ ) =>
				UpdatePillItem.Visibility = UpdatePill.IsActive ? Visibility.Visible : Visibility.Collapsed;
		}

		// Raised when the "Show all" link is clicked.
		public event EventHandler? ShowAllRequested;

		// Raised when the monitoring link is clicked.
		public event EventHandler? MonitoringClicked;

		public AppUpdateStatusControl UpdateStatus => UpdatePill;

		// Apps zone: shownText is the shown part, hiddenText the hidden remainder (null/empty when
		// nothing is hidden). The " · " between them is only written when both are present.
		public void SetApps( string? shownText, string? hiddenText )
		{
			AppsText.Text = shownText ?? string.Empty;
			AppsText.Visibility = string.IsNullOrEmpty( shownText ) ? Visibility.Collapsed : Visibility.Visible;

			// For example, shown "120 apps" and hidden "5 hidden" render as "120 apps · 5 hidden"
			// followed by the Show all link; with no shown text, the hidden part opens the zone on
			// its own.
			var hasHidden = !string.IsNullOrEmpty( hiddenText );
			HiddenText.Text = hasHidden
				? ( string.IsNullOrEmpty( shownText ) ? hiddenText! : " · " + hiddenText )
				: string.Empty;
			HiddenPart.Visibility = hasHidden ? Visibility.Visible : Visibility.Collapsed;
			// The link's own label is fixed, so the hidden text becomes its help text for screen
			// readers.
			AutomationProperties.SetHelpText( ShowAllLink, hiddenText ?? string.Empty );

			AppsItem.Visibility = string.IsNullOrEmpty( shownText ) && !hasHidden
				? Visibility.Collapsed : Visibility.Visible;
			UpdateSeparators();
		}

		// Data zone: Text empty collapses the zone. The tooltip carries the details.
		public void SetDataState( string text, string? toolTip = null )
		{
			DataText.Text = text ?? string.Empty;
			DataText.ToolTip = string.IsNullOrEmpty( toolTip ) ? null : toolTip;
			AutomationProperties.SetHelpText( DataText, toolTip ?? string.Empty );
			DataItem.Visibility = string.IsNullOrEmpty( text ) ? Visibility.Collapsed : Visibility.Visible;
			UpdateSeparators();
		}

		// Monitoring zone: empty text collapses the zone.
		public void SetMonitoring( string text, string? toolTip = null )
		{
			MonitorText.Text = text ?? string.Empty;
			MonitorLink.ToolTip = string.IsNullOrEmpty( toolTip ) ? null : toolTip;
			// The link's accessible name mirrors its visible text, which is the Run inside it.
			AutomationProperties.SetName( MonitorLink, text ?? string.Empty );
			AutomationProperties.SetHelpText( MonitorLink, toolTip ?? string.Empty );
			MonitorItem.Visibility = string.IsNullOrEmpty( text ) ? Visibility.Collapsed : Visibility.Visible;
			UpdateSeparators();
		}

		// Activity zone: text of the newest key; holding several keys at once shows the latest.
		public void BeginActivity( string key, string text )
		{
			// Beginning a key that is already held updates its text in place and keeps its
			// position. After Begin(scan), Begin(load) and Begin(scan, new text), the strip still
			// shows load's text, and it shows scan's new text only once load ends.
			var i = _Activities.FindIndex( a => a.Key == key );
			if( i >= 0 )
				_Activities[i] = new KeyValuePair<string, string>( key, text );
			else
				_Activities.Add( new KeyValuePair<string, string>( key, text ) );
			UpdateActivity();
		}

		public void EndActivity( string key )
		{
			// Ending an unknown key changes nothing and skips the redraw.
			if( _Activities.RemoveAll( a => a.Key == key ) > 0 )
				UpdateActivity();
		}

		public bool IsBusy => _Activities.Count > 0;

		private void UpdateActivity()
		{
			if( _Activities.Count == 0 )
			{
				BusyText.Text = string.Empty;
				BusyItem.Visibility = Visibility.Collapsed;
			}
			else
			{
				BusyText.Text = _Activities[_Activities.Count - 1].Value;
				BusyItem.Visibility = Visibility.Visible;
			}
			UpdateSeparators();
		}

		// A separator between two adjacent zones only: shown when the zone before it is visible AND
		// a later zone is visible, so a separator never leads, never trails, and never doubles up
		// across collapsed zones.
		private void UpdateSeparators()
		{
			var zones = new (StatusBarItem Zone, Separator? Before)[]
			{
				( AppsItem, SepAfterApps ),
				( DataItem, SepAfterData ),
				( MonitorItem, SepAfterMonitor ),
				( BusyItem, null ),
			};
			for( var i = 0; i < zones.Length; i++ )
			{
				if( zones[i].Before == null )
					continue;

				// Example: with Apps and Monitor visible and Data and Busy collapsed, SepAfterApps
				// is shown, SepAfterData is hidden (its zone is collapsed) and SepAfterMonitor is
				// hidden (nothing visible follows it), so the strip reads "apps | monitoring".
				var shown = zones[i].Zone.Visibility == Visibility.Visible
					&& zones.Skip( i + 1 ).Any( z => z.Zone.Visibility == Visibility.Visible );
				zones[i].Before!.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		private void ShowAllLink_Click( object sender, RoutedEventArgs e ) => ShowAllRequested?.Invoke( this, EventArgs.Empty );
		private void MonitorLink_Click( object sender, RoutedEventArgs e ) => MonitoringClicked?.Invoke( this, EventArgs.Empty );

		// The homepage link opens the product homepage.
		private void HomepageLink_RequestNavigate( object sender, RequestNavigateEventArgs e )
		{
			SharedGlobals.OpenHomePage();
			// Marking the request as handled keeps it from travelling further up the element tree.
			e.Handled = true;
		}

		private readonly List<KeyValuePair<string, string>> _Activities = new();
	}
}
