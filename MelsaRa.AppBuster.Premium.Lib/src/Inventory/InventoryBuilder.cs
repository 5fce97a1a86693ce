/*
 * Turns the packages the main application holds into a software inventory sorted by name, then
 * optionally enriches it and strips personal paths from it. Build converts each package and drops
 * those the conversion rejects or fails on. When scanning is on, it also remembers a folder taken
 * from the icon path for programs without an install folder. The order is fixed: sort, attach tool
 * and system details, search folders for built-in libraries using the real paths, and only then
 * anonymize. GetProfileFolders feeds only the anonymizer, with every user profile folder the
 * registry lists.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Sbom;
using MelsaRa.AppBuster.Sbom.Components;
using MelsaRa.AppBuster.Security;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Premium.Lib.Inventory
{
    /// <summary>
    /// Builds a <see cref="SoftwareInventory"/> out of the apps the main application already holds in memory. The per-app conversion itself lives in
    /// <see cref="MelsaRa.AppBuster.Security.InventoryItems"/>; here it additionally stamps the tool a report is attributed to and the host it describes; optionally it appends
    /// embedded components and removes personal data.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class InventoryBuilder
    {
        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE where each subkey is named by an account SID and
        /// holds that account's profile folder.
        /// </summary>
        private const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

        /// <summary>
        /// Builds the inventory from the apps handed in. The caller picks the thread: with component scanning every program's folder is searched.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static SoftwareInventory Build(IEnumerable<AppPackage> apps, string toolName, string toolVersion, bool anonymize, bool scanComponents = false)
        {
            // A package with no folder of its own keeps the folder its icon points into, so its built-in libraries can be looked for in that folder too.
            List<InventoryItem> items = new();
            // Keyed by instance rather than by value, so two items that compare equal still keep
            // their own entries. A lookup in the scanner callback succeeds only for the very
            // objects added to the list.
            Dictionary<InventoryItem, string> fallbackFolders = new(ReferenceEqualityComparer.Instance);
            foreach (AppPackage app in apps)
            {
                // A package that throws during conversion or folder lookup is logged and skipped,
                // so one bad entry does not abort the whole inventory.
                try
                {
                    InventoryItem? item = InventoryItems.ToItem(app);
                    // A null result means the conversion declined the package; it is left out
                    // without a log entry.
                    if (item == null)
                        continue;
                    items.Add(item);

                    // The icon file is consulted only for a program with no folder of its own; a build without component scanning never asks.
                    if (scanComponents && item.InstallLocation == null &&
                        InventoryItems.FolderOfIcon(app.ProductProperties?.FirstOrDefault()?.DisplayIcon) is string folder)
                        fallbackFolders[item] = folder;
                }
                catch (Exception ex)
                {
                    // The label falls back from full name to display name to "?" so the warning
                    // always names something.
                    Logging.Internals.Log?.Warning("Inventory: skipping '{0}': {1}", app.Fullname ?? app.DisplayName ?? "?", ex.Message);
                }
            }
            // The sort is in place, case-insensitive and follows the current culture, so "adobe
            // Reader" sorts before "Zoom" even though lowercase letters come after uppercase in
            // ordinal order.
            items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));

            SoftwareInventory result = new()
            {
                ToolName = toolName,
                ToolVersion = toolVersion,
                System = InventoryItems.CurrentSystem(),
                Items = items,
            };

            // The scan takes place before the report is anonymized: it needs the real folders.
            if (scanComponents)
            {
                // The folder resolver tries the install location first, then the icon-derived
                // folder, and passes null when neither exists. The scanner returns a new inventory
                // that replaces result.
                result = new EmbeddedComponentScanner().Scan(result, item => item.InstallLocation ?? (fallbackFolders.TryGetValue(item, out string? folder) ? folder : null));
                // The null-forgiving operator assumes Scan always fills ComponentScan; if it does
                // not, this line throws.
                ComponentScanSummary summary = result.ComponentScan!;
                Logging.Internals.Log?.Info(
                    "Inventory: built-in libraries searched in {0} of {1} programs ({2} without folder, {3} skipped by the time limit), {4} found ({5} without version) in {6} programs, {7} entries, {8:0.0}s",
                    summary.ProgramsScanned, summary.ProgramsConsidered, summary.ProgramsWithoutFolder, summary.ProgramsSkippedByTimeLimit, summary.ComponentsFound, summary.ComponentsWithoutVersion, summary.ProgramsWithComponents, summary.EntriesVisited, summary.Duration.TotalSeconds);
            }

            // The anonymizer receives the signed-in user's profile plus every registry profile
            // folder, so the current profile usually appears twice.
            if (anonymize)
                result = InventoryAnonymizer.Anonymize(result, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), GetProfileFolders());

            // The count is taken after the optional scan and anonymization, from the inventory
            // actually returned.
            Logging.Internals.Log?.Info("Inventory built: {0} entries, anonymized: {1}", result.Items.Count, anonymize);
            return result;
        }

        /// <summary>
        /// Every profile folder the machine knows, so other accounts lose their folder names as well — not only the signed-in one.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static List<string> GetProfileFolders()
        {
            // Starts empty, so a failed or missing registry read still yields a usable, possibly
            // empty, list.
            List<string> folders = new();
            try
            {
                using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? list = hive.OpenSubKey(ProfileListKey);
                // The 64-bit registry view is opened explicitly, whatever the bitness of the
                // process. The S-1-5-21- prefix keeps local and domain user accounts and leaves
                // out built-in accounts such as S-1-5-18.
                if (list != null)
                    foreach (string sid in list.GetSubKeyNames().Where(s => s.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)))
                    {
                        using RegistryKey? profile = list.OpenSubKey(sid);
                        // Profiles without a path or with a blank path are skipped. Paths such as
                        // %SystemDrive%\Users\name are expanded so they match real folder paths.
                        if (profile?.GetValue("ProfileImagePath") is string path && !string.IsNullOrWhiteSpace(path))
                            folders.Add(Environment.ExpandEnvironmentVariables(path));
                    }
            }
            catch (Exception ex)
            {
                // On failure the folders read so far are kept, and anonymization goes ahead with
                // whatever the list holds.
                Logging.Internals.Log?.Warning("Inventory: cannot read the profile list: {0}", ex.Message);
            }
            return folders;
        }
    }
}
