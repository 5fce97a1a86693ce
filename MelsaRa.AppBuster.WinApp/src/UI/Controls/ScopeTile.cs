/*
 * Makes a Border act as one choice in a single-select group. Clicks, the Space key and UI
 * Automation's Select() all lead to Activate, which only raises Activated. The tile never changes
 * IsSelected itself: the owner handles Activated and sets IsSelected, and the peer then reports
 * that change to UI Automation. IsAvailable is checked only on the automation path, where the peer
 * reports the tile as disabled and refuses Select().
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
	// A selectable tile: activated by a mouse click or the Space key. UI Automation sees it as a
	// radio button with the SelectionItem pattern, whose IsSelected is IsSelected and whose Select()
	// activates the tile.
	public sealed class ScopeTile : Border
	{
		// IsSelected marks the active tile; an unavailable tile reports as disabled to UI Automation.
		public static readonly DependencyProperty IsSelectedProperty =
			DependencyProperty.Register(
				nameof( IsSelected ), typeof( bool ), typeof( ScopeTile ),
				new PropertyMetadata( false, OnIsSelectedChanged ) );

		public static readonly DependencyProperty IsAvailableProperty =
			DependencyProperty.Register(
				nameof( IsAvailable ), typeof( bool ), typeof( ScopeTile ),
				new PropertyMetadata( true ) );

		public bool IsSelected
		{
			get => (bool)GetValue( IsSelectedProperty );
			set => SetValue( IsSelectedProperty, value );
		}

		public bool IsAvailable
		{
			get => (bool)GetValue( IsAvailableProperty );
			set => SetValue( IsAvailableProperty, value );
		}

		// Raised when the tile is activated - by a mouse click, the Space key or UI Automation's Select().
		public event EventHandler? Activated;

		/// <summary>
		/// Border is not focusable by default; without this the tile would never receive OnKeyDown,
		/// and Space could not activate it.
		/// </summary>
		public ScopeTile()
		{
			// Focusable so the tile can take keyboard input.
			Focusable = true;
		}

		/// <summary>
		/// The mouse, keyboard and automation paths all call this, so each raises the same event;
		/// it leaves IsSelected unchanged.
		/// </summary>
		internal void Activate() => Activated?.Invoke( this, EventArgs.Empty );

		// A left-button release on the tile activates it.
		protected override void OnMouseLeftButtonUp( MouseButtonEventArgs e )
		{
			base.OnMouseLeftButtonUp( e );
			Activate();
		}

		// Space activates the tile.
		protected override void OnKeyDown( KeyEventArgs e )
		{
			base.OnKeyDown( e );
			if( e.Key == Key.Space )
			{
				Activate();
				// Marking Space as handled stops it from also reaching handlers further up the
				// element tree.
				e.Handled = true;
			}
		}

		private static void OnIsSelectedChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
		{
			// FromElement returns only a peer that already exists, so when no automation client
			// has created one, the change is not reported.
			var peer = UIElementAutomationPeer.FromElement( (ScopeTile)d );
			peer?.RaisePropertyChangedEvent( SelectionItemPatternIdentifiers.IsSelectedProperty,
				e.OldValue, e.NewValue );
		}

		protected override AutomationPeer OnCreateAutomationPeer() => new ScopeTileAutomationPeer( this );

		// Exposes the tile as a radio button with the ISelectionItemProvider pattern.
		private sealed class ScopeTileAutomationPeer : FrameworkElementAutomationPeer, ISelectionItemProvider
		{
			public ScopeTileAutomationPeer( ScopeTile owner ) : base( owner ) { }

			private ScopeTile Tile => (ScopeTile)Owner;

			protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.RadioButton;
			protected override string GetClassNameCore() => nameof( ScopeTile );

			// A dimmed tile is Disabled in UIA, not merely unselected.
			protected override bool IsEnabledCore() => base.IsEnabledCore() && Tile.IsAvailable;

			/// <summary>
			/// Returning the peer itself for SelectionItem lets clients call Select() and read
			/// IsSelected; other patterns fall back to the base peer.
			/// </summary>
			public override object? GetPattern( PatternInterface patternInterface )
				=> patternInterface == PatternInterface.SelectionItem ? this : base.GetPattern( patternInterface );

			bool ISelectionItemProvider.IsSelected => Tile.IsSelected;
			IRawElementProviderSimple ISelectionItemProvider.SelectionContainer => null!;

			// Select() on an unavailable scope throws - the standard UIA response for a disabled item.
			void ISelectionItemProvider.Select()
			{
				if( !IsEnabled() )
					throw new ElementNotEnabledException();
				Tile.Activate();
			}

			// Only single selection is supported.
			void ISelectionItemProvider.AddToSelection() => throw new InvalidOperationException();
			void ISelectionItemProvider.RemoveFromSelection() => throw new InvalidOperationException();
		}
	}
}
