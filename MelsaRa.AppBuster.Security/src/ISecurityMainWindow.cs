using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.Security;

/// <summary>
/// The main window as the security area sees it: its area tabs, the app list's extension view,
/// badges and update ranks, and the navigation to apps. The application's main window implements it.
/// </summary>
public interface ISecurityMainWindow
{
    /// <summary>The window itself, for its dispatcher.</summary>
    Window Window { get; }

    /// <summary>Adds a page as an area tab and returns the tab.</summary>
    TabItem AddAreaPage(string automationId, string header, FrameworkElement page, bool selectTabIfFirst = false);

    /// <summary>Selects an area tab added by <see cref="AddAreaPage"/>.</summary>
    void ShowAreaPage(TabItem tab);

    /// <summary>Marks an area tab as needing attention, with a description, or clears the mark.</summary>
    void SetAreaPageAlert(TabItem tab, bool alert, string? description = null);

    /// <summary>The update rank of each app for the update order, and a note on them (null for none).</summary>
    void SetUpdateRanks(IReadOnlyDictionary<AppPackage, int> ranks, string? note);

    /// <summary>Every app of the list.</summary>
    IReadOnlyList<AppPackage> GetAllApps();

    /// <summary>Shows the list with all apps.</summary>
    void ShowAllApps();

    /// <summary>Registers the extra view of the app list with its label, filter and count; a null label removes it.</summary>
    void SetExtensionView(string? label, Func<AppPackage, bool>? filter, int count = 0);

    /// <summary>Shows the extra view of the app list, when one is registered.</summary>
    void ShowExtensionView();

    /// <summary>Puts a badge on the rows of these apps and removes it from all others.</summary>
    void SetAppBadges(IReadOnlyDictionary<AppPackage, AppBadgeInfo> badges);

    /// <summary>Updates these apps through winget.</summary>
    void UpdateApps(IReadOnlyCollection<AppPackage> apps);

    /// <summary>Selects only these apps in the list; returns those that could not be selected.</summary>
    IReadOnlyList<AppPackage> SelectOnly(IReadOnlyCollection<AppPackage> apps);
}
