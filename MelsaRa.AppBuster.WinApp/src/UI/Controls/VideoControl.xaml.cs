/*
 * Plays a frame-by-frame animation from images embedded as resources in the entry assembly, in
 * three phases driven by a DispatcherTimer. First comes an intro that plays the outro frames
 * backwards, then a repeating loop over the animation frames, then the outro played forwards once
 * Stop has been requested. Frames load on Loaded, so AnimationResource and OutroResource must be
 * set before the control loads, and Start should be called after loading. Each frame is shown by
 * setting the ImageSource property, whose change notification updates the bound Image.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelsaRa.AppBuster.WinApp.UI.Support;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
	public partial class VideoControl : UserControl, INotifyPropertyChanged
	{
		protected override AutomationPeer OnCreateAutomationPeer() => new DecorativeAutomationPeer( this );

		public VideoControl()
		{
			this.InitializeComponent();
			// The XAML Image binds to ImageSource, so the control must be its own data context for
			// that binding to resolve.
			this.DataContext = this;
		}

		public static readonly DependencyProperty AnimationResourceProperty
			= DependencyProperty.Register( "AnimationResource", typeof( string ), typeof( VideoControl ) );

		public static readonly DependencyProperty OutroResourceProperty
			= DependencyProperty.Register( "OutroResource", typeof( string ), typeof( VideoControl ) );

		public static readonly DependencyProperty FramesPerSecondProperty
			= DependencyProperty.Register( "FramesPerSecond", typeof( int ), typeof( VideoControl ) );

		public string AnimationResource
		{
			get => (string)GetValue( AnimationResourceProperty );
			set => SetValue( AnimationResourceProperty, value );
		}

		public string OutroResource
		{
			get => (string)GetValue( OutroResourceProperty );
			set => SetValue( OutroResourceProperty, value );
		}

		public int FramesPerSecond
		{
			get => (int)GetValue( FramesPerSecondProperty );
			set => SetValue( FramesPerSecondProperty, value );
		}

		private enum AnimationPhase
		{
			None,
			Intro,
			Running,
			Outro
		}

		public event PropertyChangedEventHandler? PropertyChanged;

		private DispatcherTimer? Timer;

		private AnimationPhase AnimationState;

		/// <summary>
		/// Stop sets this flag, and it is read only when a loop pass finishes, so the current pass
		/// plays to its end.
		/// </summary>
		private bool AnimationStopped;

		private List<ImageSource> AnimationImages = new List<ImageSource>();

		private List<ImageSource> OutroImages = new List<ImageSource>();

		private ImageSource? Image;

		private int CurrentImageIndex;

		public ImageSource? ImageSource
		{
			get => Image;
			set
			{
				Image = value;
				OnPropertyChanged( nameof( this.ImageSource ) );
			}
		}

		private void NextFrame()
		{
			// Intro
			if( AnimationState == AnimationPhase.Intro )
			{
				// With five outro frames and the index at 0, the intro shows outro indices 3, 2, 1
				// and 0 on successive ticks; the next tick resets the index and moves to Running
				// without drawing a frame.
				if( CurrentImageIndex < OutroImages.Count - 1 )
				{
					CurrentImageIndex++;
					ImageSource = OutroImages[ OutroImages.Count - 1 - CurrentImageIndex ];
				}
				else
				{
					CurrentImageIndex = 0;
					AnimationState = AnimationPhase.Running;
				}
			}
			// Running
			else if( AnimationState == AnimationPhase.Running )
			{
				if( CurrentImageIndex < AnimationImages.Count - 1 )
				{
					CurrentImageIndex++;
					ImageSource = AnimationImages[ CurrentImageIndex ];
				}
				else
				{
					// At the end of the loop the index returns to 0. Without a stop request, frame
					// 0 is drawn and looping continues; with one, the phase switches to Outro on
					// that same index.
					CurrentImageIndex = 0;

					if( AnimationStopped )
						AnimationState = AnimationPhase.Outro;
					else
						ImageSource = AnimationImages[ CurrentImageIndex ];
				}
			}
			// Outro
			else if( AnimationState == AnimationPhase.Outro )
			{
				if( CurrentImageIndex < OutroImages.Count - 1 )
				{
					CurrentImageIndex++;
					ImageSource = OutroImages[ CurrentImageIndex ];
				}
				// End - Outro
				else if( CurrentImageIndex == OutroImages.Count - 1 )
				{
					// Stopping the timer ends the ticks, so the last outro frame stays on screen.
					AnimationState = AnimationPhase.None;
					Timer?.Stop();
				}
			}
		}

		public void Stop()
		{
			AnimationStopped = true;
		}

		protected void OnPropertyChanged( [ CallerMemberName ] string? name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( name ) );
		}

		private void UserControl_Loaded( object sender, RoutedEventArgs e )
		{
			InitAnimation();
		}

		public void Start()
		{
			AnimationState = AnimationPhase.Intro;

			Timer = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds( 1f / FramesPerSecond )
			};

			Timer.Tick += TimerTick;
			Timer.Start();
		}

		private void TimerTick( object? sender, EventArgs e )
		{
			NextFrame();
		}

		private void InitAnimation()
		{
			AnimationImages = LoadAnimation( AnimationResource );
			if( !string.IsNullOrEmpty( OutroResource ) )
				OutroImages = LoadAnimation( OutroResource );
		}

		private static List<ImageSource> LoadAnimation( string resourceName )
		{
			var frames = new List<ImageSource>();
			var i = 0;

			while( true )
			{
				// resourceName is a format string with {0} for the frame number, so
				// "Frames.f{0}.png" is tried as "Frames.f0.png", "Frames.f1.png" and so on until a
				// name is missing or fails to load.
				var name = string.Format( resourceName, i );

				try
				{
					using var stream = Assembly.GetEntryAssembly()?.GetManifestResourceStream( name );
					if( stream == null )
						break;

					var bitmap = new BitmapImage();
					bitmap.BeginInit();
					bitmap.StreamSource = stream;
					// OnLoad decodes the whole image during EndInit, which lets the using
					// statement dispose of the stream right afterwards.
					bitmap.CacheOption = BitmapCacheOption.OnLoad;
					bitmap.EndInit();

					frames.Add( bitmap );
					bitmap.Freeze();
				}
				catch
				{
					break;
				}

				i++;
			}

			return frames;
		}
	}
}
