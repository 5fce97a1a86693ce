/*
 * Builds a rollback plan from an installation log on a worker thread once the window has loaded,
 * and wraps each target in a Row that the list binds to. The user's checked, unblocked rows are
 * removed when Remove is clicked. Each Row raises a change when its check flips, which decides
 * again whether Remove is enabled and whether the administrator shield shows. After every removal
 * attempt, whatever its outcome, the plan is rebuilt from the same log so the list shows what
 * remains.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.Forced;
using MelsaRa.AppBuster.LibEngine.Recording;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.Premium.Lib.Recording;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.AppBuster.Premium.Lib.UI.Dialogs
{
	/// <summary>
	/// Lets the user take back what a recorded install changed. Shows exactly
	/// what the log knows about (the files, the registry keys it created), lets
	/// the user unpick individual rows, and makes it obvious that anything it
	/// cannot be sure about was left alone.
	/// </summary>
	public partial class LogRollbackDialog : Window
	{
		/// <summary>
		/// One list entry per rollback target; the GridView columns and automation ids bind to its
		/// read-only properties, and only IsChecked is two-way.
		/// </summary>
		public sealed class Row : INotifyPropertyChanged
		{
			private bool _IsChecked;

			public Row ( RollbackTarget target )
			{
				Target = target;
				// Rows start checked unless blocked, so a plain click on Remove takes back
				// everything the plan allows.
				_IsChecked = !target.IsBlocked;
			}

			public RollbackTarget Target { get; }

			/// <summary>
			/// Bound to the checkbox's IsEnabled, so a blocked row can't be toggled from the list.
			/// </summary>
			public bool CanCheck => !Target.IsBlocked;

			public bool IsChecked
			{
				get => _IsChecked;
				set
				{
					if ( _IsChecked != value )
					{
						_IsChecked = value;
						PropertyChanged?.Invoke ( this, new PropertyChangedEventArgs ( nameof ( IsChecked ) ) );
					}
				}
			}

			public string KindText => LogRollbackDialog.KindText ( Target.Kind );

			/// <summary>
			/// Autostart entries show their value name with the path in brackets, e.g. "Updater
			/// (Run key path)"; every other kind shows the path alone.
			/// </summary>
			public string Display => Target.Kind == LogRollbackTargetKind.Autostart ? Target.Value + "  (" + Target.Path + ")" : Target.Path;

			/// <summary>
			/// Checked in order: a block reason wins, then a file count for folders with files,
			/// then a subkey count, otherwise the cell is empty.
			/// </summary>
			public string StatusText => Target.IsBlocked ? LogRollbackDialog.BlockText ( Target ) :
				Target.Kind == LogRollbackTargetKind.Folder && Target.Files > 0 ? string.Format ( CultureInfo.CurrentCulture, Properties.Resources.Rollback_FilesCount, Target.Files ) :
				Target.SubKeys > 0 ? string.Format ( CultureInfo.CurrentCulture, Properties.Resources.Rollback_SubKeysCount, Target.SubKeys ) :
				string.Empty;

			public string AutomationId => "LogRollbackDialog.Item." + Target.Id;

			public string CheckBoxAutomationId => "LogRollbackDialog.Check." + Target.Id;

			public event PropertyChangedEventHandler PropertyChanged;
		}

		/// <summary>
		/// Kept for the dialog's lifetime so the plan can be rebuilt after each removal.
		/// </summary>
		private readonly InstallationLog _Log;
		/// <summary>
		/// Stays null until a plan has loaded; the Remove handler bails out on null.
		/// </summary>
		private RollbackPlan _Plan;
		/// <summary>
		/// Starts empty so UpdateRemoveButton can run before any plan exists and leave Remove
		/// disabled.
		/// </summary>
		private List<Row> _Rows = new List<Row> ( );

		/// <summary>
		/// Only ever turned on with |=, so it stays true across later attempts and can be read
		/// after the dialog closes.
		/// </summary>
		public bool RemovedSomething { get; private set; }


		public LogRollbackDialog ( InstallationLog log )
		{
			InitializeComponent ( );
			_Log = log;

			string program = ProgramName ( log );
			HeaderText.Text = string.Format ( CultureInfo.CurrentCulture, Properties.Resources.Rollback_Header, program );
			BackupText.Text = RemovalBackup.IsActive ? Properties.Resources.Rollback_BackupOn : Properties.Resources.Rollback_BackupOff;

			// The plan is built after the window is shown, so the user sees the window and wait
			// cursor rather than a frozen owner.
			this.Loaded += async ( _, _ ) => await LoadPlan ( );
			this.CenterWindow ( );
		}


		internal static string ProgramName ( InstallationLog log )
		{
			// Falls back to the log's own name when no program name was recorded or it is only
			// whitespace.
			return string.IsNullOrWhiteSpace ( log.ProgramName ) ? log.Name : log.ProgramName;
		}

		internal static string KindText ( LogRollbackTargetKind kind )
		{
			// Any kind not listed, including plain registry keys, gets the registry key label.
			return kind switch
			{
				LogRollbackTargetKind.Folder => Properties.Resources.Rollback_Kind_Folder,
				LogRollbackTargetKind.File => Properties.Resources.Rollback_Kind_File,
				LogRollbackTargetKind.Shortcut => Properties.Resources.Rollback_Kind_Shortcut,
				LogRollbackTargetKind.UninstallEntry => Properties.Resources.Rollback_Kind_UninstallEntry,
				LogRollbackTargetKind.Service => Properties.Resources.Rollback_Kind_Service,
				LogRollbackTargetKind.Autostart => Properties.Resources.Rollback_Kind_Autostart,
				_ => Properties.Resources.Rollback_Kind_RegistryKey,
			};
		}

		internal static string BlockText ( RollbackTarget target )
		{
			return target.Block switch
			{
				RollbackBlock.ProtectedLocation => Properties.Resources.Rollback_Block_ProtectedLocation,
				RollbackBlock.UserContent => Properties.Resources.Rollback_Block_UserContent,
				RollbackBlock.SharedWithOtherProgram => string.Format ( CultureInfo.CurrentCulture, Properties.Resources.Rollback_Block_SharedWithOtherProgram, target.BlockDetail ?? "?" ),
				RollbackBlock.SharedFolder => Properties.Resources.Rollback_Block_SharedFolder,
				RollbackBlock.OutsideProgramFolders => Properties.Resources.Rollback_Block_OutsideProgramFolders,
				RollbackBlock.SystemKey => Properties.Resources.Rollback_Block_SystemKey,
				RollbackBlock.WindowsComponent => Properties.Resources.Rollback_Block_WindowsComponent,
				_ => string.Empty,
			};
		}


		internal static string SummaryOf ( RollbackPlan plan )
		{
			// With no targets a single message replaces the counts of targets, items already gone
			// and changes not undone.
			return plan.Targets.Count == 0 ?
				Properties.Resources.Rollback_Nothing :
				string.Format (
					CultureInfo.CurrentCulture,
					Properties.Resources.Rollback_Summary,
					plan.Targets.Count,
					plan.AlreadyGone,
					plan.NotUndone );
		}

		/// <summary>
		/// What is actually taken back. Folders first, so removing their contents
		/// is clear, then the loose files, then the keys and the registrations.
		/// Refused targets stay listed, disabled, so the user sees what was left.
		/// </summary>
		private async Task LoadPlan ( )
		{
			this.Cursor = Cursors.Wait;
			try
			{
				// Planning runs on the thread pool; the await resumes on the UI thread before the
				// list and text are touched.
				_Plan = await Task.Run ( ( ) => LogRollback.Plan ( _Log, new SystemRollbackSystem ( ) ) );
				// OrderBy on a bool puts unblocked targets (false) before blocked ones, then
				// groups by kind value.
				_Rows = _Plan.Targets
					.OrderBy ( t => t.IsBlocked )
					.ThenBy ( t => t.Kind )
					.Select ( t => new Row ( t ) )
					.ToList ( );
				foreach ( var row in _Rows )
				{
					// Any check change re-evaluates the Remove button and the shield.
					row.PropertyChanged += ( _, _ ) => UpdateRemoveButton ( );
				}
				TargetList.ItemsSource = _Rows;
				SummaryText.Text = SummaryOf ( _Plan );

				Internals.Log?.Info (
					"Rollback of '{0}': {1} targets ({2} blocked), {3} already gone, {4} changes not undone.",
					ProgramName ( _Log ),
					_Plan.Targets.Count,
					_Plan.Targets.Count ( t => t.IsBlocked ),
					_Plan.AlreadyGone,
					_Plan.NotUndone );
			}
			catch ( Exception exc )
			{
				Internals.Log?.Error ( "Rollback plan of '{0}' failed: {1}", ProgramName ( _Log ), exc.ToString ( ) );
				// On failure the list keeps whatever rows it had, and the summary shows the error
				// text.
				SummaryText.Text = string.Format ( CultureInfo.CurrentCulture, Properties.Resources.Rollback_Error, exc.Message );
			}
			finally
			{
				this.Cursor = null;
				// Runs on success and failure alike, so the button state always matches the
				// current rows.
				UpdateRemoveButton ( );
			}
		}


		private static MelsaRa.AppBuster.LibEngine.Elevation.IElevationService Elevation
		{
			// Null when the premium integration isn't set up; the shield then stays hidden.
			get => Integration.PremiumIntegration.IsInitialized ? Integration.PremiumIntegration.Host.ElevationService : null;
		}

		private void UpdateRemoveButton ( )
		{
			// A row counts only when checked and not blocked.
			var selected = _Rows.Where ( r => r.IsChecked && r.CanCheck ).ToList ( );
			RemoveButton.IsEnabled = selected.Count > 0;
			// Removing from a protected location needs the elevated service, so
			// show the shield before the user agrees to anything.
			RemoveShield.Visibility = selected.Any ( r => r.Target.NeedsAdministrator ) && !UserRole.IsAdministrator && Elevation != null ? Visibility.Visible : Visibility.Collapsed;
		}

		private async void RemoveButton_Click ( object sender, RoutedEventArgs e )
		{
			// Plan, selection and ids are captured before awaiting, so a reload during the removal
			// can't change what is sent.
			var plan = _Plan;
			var selected = _Rows.Where ( r => r.IsChecked && r.CanCheck ).ToList ( );
			if ( plan == null || selected.Count == 0 )
			{
				return;
			}

			var ids = selected.Select ( r => r.Target.Id ).ToList ( );
			string program = ProgramName ( _Log );

			// Disabling the whole window blocks a second click and check changes while the removal
			// runs.
			this.IsEnabled = false;
			this.Cursor = Cursors.Wait;
			try
			{
				ForcedRemovalResult result = await Task.Run ( ( ) => RemoveAskingAboutBackup ( plan, ids ) );

				RemovedSomething |= result.Removed.Count > 0;
				// A warning icon is used when anything failed or was skipped; otherwise it is
				// informational.
				MessageBoxEx.Show ( ResultText ( program, result, selected ), Properties.Resources.Rollback_Title, MessageBoxButton.OK, result.Failed.Count > 0 || result.Skipped.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information );
			}
			catch ( ElevationDeclinedException )
			{
				// A declined UAC prompt is the user's choice, so it is only logged and no message
				// is shown.
				Internals.Log?.Info ( "Rollback of '{0}': the UAC prompt was declined.", program );
			}
			catch ( RemovalBackupFailedException exc )
			{
				MessageBoxEx.Show ( RemovalBackup.Current?.DescribeFailure ( exc ) ?? exc.Message, Properties.Resources.Rollback_Title, MessageBoxButton.OK, MessageBoxImage.Warning );
			}
			catch ( Exception exc )
			{
				Internals.Log?.Error ( "Rollback of '{0}' failed: {1}", program, exc.ToString ( ) );
				MessageBoxEx.Show ( string.Format ( CultureInfo.CurrentCulture, Properties.Resources.Rollback_Error, exc.Message ), Properties.Resources.Rollback_Title, MessageBoxButton.OK, MessageBoxImage.Error );
			}
			finally
			{
				this.Cursor = null;
				this.IsEnabled = true;
			}

			// Re-read the log, so what is left is truthful.
			await LoadPlan ( );
		}

		/// <summary>
		/// Removes the chosen targets. While a removal backup is active, their files and keys are
		/// saved first; a backup that fails throws RemovalBackupFailedException and nothing is removed.
		/// </summary>
		private static ForcedRemovalResult RemoveAskingAboutBackup ( RollbackPlan plan, List<string> ids )
		{
			var chosen = plan.Removable.Where ( t => ids.Contains ( t.Id ) ).ToList ( );
			if ( RemovalBackup.Current != null && chosen.Count > 0 )
			{
				RemovalBackup.Current.Save ( ProgramName ( plan.Log ), plan.Log.Version, plan.Log.Publisher, RemovalKind.Leftover, chosen.Any ( t => t.NeedsAdministrator ),
					chosen.Where ( t => t.Kind is LogRollbackTargetKind.Folder or LogRollbackTargetKind.File or LogRollbackTargetKind.Shortcut ).Select ( t => t.Path ),
					chosen.Where ( t => t.Kind == LogRollbackTargetKind.UninstallEntry ).Select ( t => LogRollback.KeyOf ( t.Path, t.View ) ) );
			}
			// Without administrator rights the targets that need them go through the elevated broker.
			return LogRollback.Remove ( plan, ids, UserRole.IsAdministrator ? null : Elevation );
		}

		/// <summary>
		/// Builds the result message: a done line with the removed count, then, when items failed
		/// or were skipped, a heading with their total and one bullet each. With 5 removed, 1
		/// failed and 1 skipped, that is the done line for 5, a blank line, the heading for 2, and
		/// two bullets.
		/// </summary>
		internal static string ResultText ( string program, ForcedRemovalResult result, IReadOnlyList<Row> selected )
		{
			var text = string.Format ( CultureInfo.CurrentCulture, Properties.Resources.Rollback_Done, program, result.Removed.Count );

			var notRemoved = new List<string> ( );
			foreach ( var failed in result.Failed )
			{
				// Uses the row's display text for a failed id, or the raw id when no selected row
				// matches; the failure reason follows the dash.
				string display = selected.FirstOrDefault ( r => r.Target.Id == failed.Key )?.Display ?? failed.Key;
				notRemoved.Add ( "•  " + display + " — " + failed.Value );
			}
			foreach ( var skipped in result.Skipped )
			{
				string display = selected.FirstOrDefault ( r => r.Target.Id == skipped )?.Display ?? skipped;
				notRemoved.Add ( "•  " + display + " — " + Properties.Resources.Rollback_Skipped );
			}

			return notRemoved.Count == 0
				? text
				: text + Environment.NewLine + Environment.NewLine + string.Format ( CultureInfo.CurrentCulture, Properties.Resources.Rollback_NotRemoved, notRemoved.Count ) + Environment.NewLine + string.Join ( Environment.NewLine, notRemoved );
		}

		private void CloseButton_Click ( object sender, RoutedEventArgs e )
		{
			this.Close ( );
		}
	}
}
