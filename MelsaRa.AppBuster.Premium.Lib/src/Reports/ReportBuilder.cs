/*
 * Collects everything one report shows into a single ReportData snapshot. Build takes the
 * inventory, history, period and optional scan from the caller and adds the current user, a
 * readable Windows name and the creation time itself. Both private helpers read the local machine
 * and fall back to Environment values when that read throws, so Build always gets strings.
 */
using System.Security.Principal;
using Microsoft.Win32;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.Sbom;
using MelsaRa.AppBuster.Security;

namespace MelsaRa.AppBuster.Premium.Lib.Reports;

/// <summary>Pure inputs to the report: the managed inventory, the history, the security scan
/// (or <c>null</c> when there is none - never a scan slapped together afterwards), the
/// sections that were not ticked, and the running product for the header.</summary>
public static class ReportBuilder
{
   /// <summary>
   /// Apps whose inventory item comes back null are dropped, an empty available version becomes
   /// null, and apps sort by name ignoring case under the current culture. The missing-scan note is
   /// kept only when no scan is passed. History keeps entries on or between both bounds, newest
   /// first.
   /// </summary>
   public static ReportData Build(IEnumerable<AppPackage> apps, IEnumerable<HistoryEntry> history,
      DateTime fromUtc, DateTime toUtc, ReportSecurity? security, string? securityMissing,
      string product, string productVersion) =>
      new()
      {
         Product = product, ProductVersion = productVersion,
         User = CurrentUser(), Windows = WindowsName(), CreatedUtc = DateTime.UtcNow,
         FromUtc = fromUtc, ToUtc = toUtc,
         Apps = apps.Select(a => new { a, Item = InventoryItems.ToItem(a) })
            .Where(x => x.Item != null)
            .Select(x => new ReportApp(x.Item!,
               string.IsNullOrEmpty(x.a.WingetAvailableVersion)
                  ? null
                  : x.a.WingetAvailableVersion))
            .OrderBy(a => a.Item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList(),
         Security = security,
         SecurityMissing = security == null ? securityMissing : null,
         Actions = history.Where(e => e.Utc >= fromUtc && e.Utc <= toUtc)
            .OrderByDescending(e => e.Utc).ToList()
      };

   private static string CurrentUser()
   {
      try
      {
         using var identity = WindowsIdentity.GetCurrent();
         return identity.Name;
      }
      catch (Exception) { return Environment.UserDomainName + "\\" + Environment.UserName; }
   }

   /// <summary>Same registry source Support - System info uses, for the same reason: the
   /// registry, not <c>Environment.OSVersion</c> (which on a non-manifested process is
   /// capped at Windows 8.1). Windows 11 still reports the "Windows 10" product name from
   /// the registry on builds before 22000, which is corrected the same way.</summary>
   private static string WindowsName()
   {
      try
      {
         // The 64-bit view reads the real CurrentVersion key even from a 32-bit process.
         using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
         using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
         var product = key?.GetValue("ProductName") as string;
         var display = key?.GetValue("DisplayVersion") as string;
         var build = key?.GetValue("CurrentBuildNumber") as string;
         var ubr = key?.GetValue("UBR");
         if (product != null && build != null
            && int.TryParse(build, out var buildNumber) && buildNumber >= 22000)
            product = product.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);

         // For example, "Windows 10 Pro", "23H2", build "22631" and UBR 2861 give "Windows 11 Pro
         // 23H2 (22631.2861)". With no product name, the OS version string is used.
         return product == null
            ? Environment.OSVersion.VersionString
            : product + (display != null ? " " + display : string.Empty)
              + (build != null
                 ? " (" + build + (ubr != null ? "." + ubr : string.Empty) + ")"
                 : string.Empty);
      }
      catch (Exception) { return Environment.OSVersion.VersionString; }
   }
}
