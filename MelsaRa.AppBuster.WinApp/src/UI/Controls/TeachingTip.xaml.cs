/*
 * Shows a guided-tour tip with a title, body, optional note and close, secondary and primary
 * buttons, and reports how it was dismissed through one Finished event. Setup must fill the texts
 * and automation ids before the tip is shown; Announce and FocusPrimary let the host hand the tip
 * to screen readers and the keyboard. The tip never hides itself: every exit (Escape, the close
 * glyph or either button) only raises Finished with a TeachingTipResult, and the caller removes
 * the tip.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
	public partial class TeachingTip : System.Windows.Controls.UserControl
	{
		public const double PointerFromRight = 40;
		public const double PointerFromTop = 13;

		public TeachingTip()
		{
			InitializeComponent();
			this.PreviewKeyDown += TeachingTip_PreviewKeyDown;
		}

		// Fills the tip's texts, button labels and automation ids.
		public void Setup( string automationId, string title, string text, string? note, string secondaryLabel, string primaryLabel, string closeName )
		{
			AutomationProperties.SetAutomationId( this, automationId );
			AutomationProperties.SetName( this, title );
			TitleText.Text = title;
			BodyText.Text = text;
			NoteText.Text = note ?? string.Empty;
			NoteText.Visibility = string.IsNullOrEmpty( note ) ? Visibility.Collapsed : Visibility.Visible;
			SecondaryButton.Content = secondaryLabel;
			PrimaryButton.Content = primaryLabel;
			// Child ids are derived from the tip's id; for example, "ScanTip" gives
			// "ScanTip.Secondary", "ScanTip.Primary" and "ScanTip.Close".
			AutomationProperties.SetAutomationId( SecondaryButton, automationId + ".Secondary" );
			AutomationProperties.SetAutomationId( PrimaryButton, automationId + ".Primary" );
			AutomationProperties.SetAutomationId( CloseButton, automationId + ".Close" );
			// The close button shows only a glyph, so closeName supplies both its spoken name and
			// its tooltip.
			AutomationProperties.SetName( CloseButton, closeName );
			CloseButton.ToolTip = closeName;
		}

		public event Action<TeachingTipResult>? Finished;

		// Tell a screen reader to read this tip now.
		public void Announce()
		{
			// CreatePeerForElement creates the title's peer if none exists yet, so the live-region
			// event can be raised even before any client has asked for that peer.
			var peer = UIElementAutomationPeer.CreatePeerForElement( TitleText );
			peer?.RaiseAutomationEvent( AutomationEvents.LiveRegionChanged );
		}

		// Moves keyboard focus to the primary button.
		public void FocusPrimary() => PrimaryButton.Focus();

		/// <summary>
		/// This runs in the tunnelling preview phase, so Escape is caught while focus is on any
		/// button inside the tip, before that button sees the key.
		/// </summary>
		private void TeachingTip_PreviewKeyDown( object sender, KeyEventArgs e )
		{
			// Escape closes the tip.
			if( e.Key != Key.Escape )
				return;
			e.Handled = true;
			Finished?.Invoke( TeachingTipResult.Closed );
		}

		private void CloseButton_Click( object sender, RoutedEventArgs e ) => Finished?.Invoke( TeachingTipResult.Closed );
		private void SecondaryButton_Click( object sender, RoutedEventArgs e ) => Finished?.Invoke( TeachingTipResult.Secondary );
		private void PrimaryButton_Click( object sender, RoutedEventArgs e ) => Finished?.Invoke( TeachingTipResult.Primary );

		protected override AutomationPeer OnCreateAutomationPeer() => new TeachingTipAutomationPeer( this );

		// Exposes the tip as its own UIA element: a Pane with the TeachingTip class name.
		private sealed class TeachingTipAutomationPeer : FrameworkElementAutomationPeer
		{
			public TeachingTipAutomationPeer( TeachingTip owner ) : base( owner ) { }
			protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;
			protected override string GetClassNameCore() => nameof( TeachingTip );
		}
	}
}
