/*
 * Shows a modal Yes/No question above a list of apps and returns true only for Yes. Ask builds the
 * dialog, shows it and logs both the question and the answer, and SelectedHeader supplies the
 * count header that PackageDialog also uses for its recap list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.AppBuster.LibEngine.Security;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Support;
using Res = MelsaRa.AppBuster.WinApp.Properties.Resources;

namespace MelsaRa.AppBuster.WinApp.Dialogs
{
	/// <summary>
	/// A question dialog that lists the selected items with their icons, similar to
	/// <see cref="PackageDialog"/> (shared recap panel). Answered with Yes/No.
	/// </summary>
	public partial class AppsQuestionDialog
	{
		public AppsQuestionDialog(string caption, string question, string listHeader, IEnumerable<AppListItem> apps, MessageBoxImage image = MessageBoxImage.Question)
		{
			InitializeComponent();

			Title = caption;

			TextBlockHelper.SetFormattedText(QuestionText, question);

			AppList.Header = listHeader;
			// The sequence is enumerated once here, so the list control holds a fixed list rather
			// than the caller's enumerable.
			AppList.ItemsSource = apps.ToList();

			// Only Warning changes the picture; any other image value leaves Picture as it is.
			if (image == MessageBoxImage.Warning)
				Picture.SetResourceReference(ContentTemplateProperty, "MsgBoxWarningPath");

			WindowEx.CenterWindow(this);
		}

		/// <returns>true when the user answered Yes</returns>
		public static bool Ask(string caption, string question, string listHeader, IEnumerable<AppListItem> apps, MessageBoxImage image = MessageBoxImage.Question)
		{
			Internals.Log?.Info("Ask the user: {0}", question);

			// Comparing with true maps both false and null to No, so closing the window without
			// pressing Yes counts as No.
			bool result = new AppsQuestionDialog(caption, question, listHeader, apps, image).ShowDialog() == true;

			Internals.Log?.Info("Answer: {0}", result ? "Yes" : "No");

			return result;
		}

		/// <summary>"N app(s) selected" header text for the recap list</summary>
		public static string SelectedHeader(int count)
		{
			// A count of 1 takes the singular text; any other count, including 0, is formatted
			// into the plural text, e.g. 3 fills its placeholder with 3.
			return count == 1 ? Res.PackageDialog_Selected_1 : String.Format(Res.PackageDialog_Selected_N, count);
		}

		private void Yes_Click(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult closes the modal window and makes ShowDialog return true; No
			// needs no handler because its IsCancel closes the window without a true result.
			DialogResult = true;
		}
	}
}
