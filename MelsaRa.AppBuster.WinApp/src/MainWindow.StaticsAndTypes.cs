/*
 * Declares the window's shared static state and small helper types. Static properties hold the
 * single window handle, progress reporters for package scans and a shared cancellation source, all
 * starting as null. Read-only fields fix the set of smart views, version constants, style
 * dictionary locations and feature icons, which are loaded once when the type initializes. Nested
 * types carry a sort choice, an uninstall request and a view-mode choice for menus and combo
 * boxes.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Markup;
using MelsaRa.License;
using MelsaRa.License.LiveUpdateLib;
using MelsaRa.Shared.Lib.Products;
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.UI.UserControls;
using MelsaRa.AppBuster;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Security;
using MelsaRa.AppBuster.WinApp.UI;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.AppBuster.Premium.Lib;
using Microsoft.Win32;

namespace MelsaRa.AppBuster.WinApp
{
	/// <summary>
	/// MainWindow class
	/// </summary>
	public partial class MainWindow : IPremiumMainWindow, ISecurityMainWindow
	{
		/// <summary>
		/// Static handle to the window, so other code can reach it without a reference; it stays
		/// null until it is assigned.
		/// </summary>
		public static MainWindow Instance = null;
		/// <summary>
		/// Each report carries a running package count and a flag telling whether the package is an
		/// installed one.
		/// </summary>
		public static System.IProgress<(int PackageFound, bool IsInstalledPackage)> Progress { get; set; } = null;
		/// <summary>
		/// Receives scanned packages in batches, as read-only lists, rather than one package at a
		/// time.
		/// </summary>
		public static System.IProgress<System.Collections.Generic.IReadOnlyList<MelsaRa.AppBuster.LibEngine.App.AppPackage>> PackageStreamProgress { get; set; } = null;
		/// <summary>
		/// Holds the token source itself, not a token, so cancelling goes through this property.
		/// </summary>
		public static CancellationTokenSource CancellationToken { get; set; } = null;

		#region Apps AreaTabControl constants and delegate structs
		/// <summary>
		/// Fixed list of eleven smart views.
		/// </summary>
		private static readonly SmartView[] AllSmartViews = {
			SmartView.All,
			SmartView.UpdatesAvailable,
			SmartView.RecommendedRemoval,
			SmartView.RecentlyInstalled,
			SmartView.NewlyDiscovered,
			SmartView.Orphaned,
			SmartView.Defect,
			SmartView.Hidden,
			SmartView.Desktop,
			SmartView.Windows,
			SmartView.Cleanup
		};
		#endregion

		private static readonly Version Version40 = new Version(4, 0);
		/// <summary>
		/// Both prefixes end in a slash, so they name folders rather than single dictionaries.
		/// </summary>
		private static readonly List<string> StyleDictionaries = new List<string>()
		{
			"pack://application:,,,/MelsaRa.Shared.Lib.UI;component/ResDict/_Full/",
			"pack://application:,,,/;component/Resources/Dictionaries/"
		};
		/// <summary>
		/// A fresh object equals no other value, so it works as a tag matched by reference.
		/// </summary>
		private static readonly object AreaMenuEntryTag = new object();
		internal static readonly Version WhatsNewVersion = new Version(4, 0);
		/// <summary>
		/// Static initializers run once, in declaration order, when the type is first used.
		/// </summary>
		private static readonly ImageSource IconIdentify = LoadFeatureIcon("identify-app-40.png");
		private static readonly ImageSource IconForcedUninstall = LoadFeatureIcon("forced-uninstall-40.png");
		private static readonly ImageSource IconRecordInstall = LoadFeatureIcon("record-installation-40.png");
		private static readonly ImageSource IconInstallLogs = LoadFeatureIcon("installation-logs-40.png");
		private static int WindowsMessageShowHelp = -1;

		private sealed class SortOption
		{
			public ListSortDirection Direction { get; init; }
			/// <summary>
			/// Returning the label lets controls that display items through ToString show readable
			/// text.
			/// </summary>
			public override string ToString() => Label;
			public string Label { get; init; } = string.Empty;
			public string SortMemberPath { get; init; } = string.Empty;
		}

		/// <summary>
		/// Pairs a removal type with the packages it applies to.
		/// </summary>
		private sealed class UninstallRequest
		{
			public AppPackage.RemovalType RemovalType { get; set; }
			public List<AppPackageVM> Packages { get; set; }
		}

		private sealed partial record ViewModeOption(AppListViewMode Mode, string Label, DataTemplate Icon)
		{
			/// <summary>
			/// Replaces the record's generated ToString, so lists show only the label.
			/// </summary>
			public override string ToString() => Label;
		}
	} // MainWindow
} // MelsaRa.AppBuster.WinApp
