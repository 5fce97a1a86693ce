/*
 * Keeps the program's user settings in one static UserSettings object, loaded from an XML file at
 * start and written back under a lock. Load replaces that object with the file's contents, or with
 * hosting defaults when the file cannot be read, which also marks a first run. Save first
 * refreshes the stored fingerprint baseline of installed packages and then serializes. A failed
 * write gets one repair of the file's access and one retry. Whether the program is installed is
 * found from the registry uninstall lists and cached after the first check, and the hosting
 * context is cached the same way.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Winget;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.AppBuster.WinApp.Globals;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.WinApp.Configuration
{
    static public class AppConfig
    {
        public static readonly Guid ProductID = PremiumProduct.ProductID;
        public static Guid SingleInstanceGuid = new("B70D4B7E-1A70-4CE4-BC7A-37F83164BE5C");

        /// <summary>
        /// Load replaces this object as a whole. Every property below reads the current instance,
        /// so a reference taken before Load still points at the old object.
        /// </summary>
        public static UserSettings UserSettings = new();
        /// <summary>
        /// Makes SaveUserSettings run one call at a time within this process, so two threads never
        /// write the file at once.
        /// </summary>
        private static readonly object SaveLock = new();
        public static string StartupPath => AppDomain.CurrentDomain.BaseDirectory;
        public static string ConfigFullPathFilename => UserSettings.GetConfigFilename();
        public static bool IsBlueCon => RecoveryEnvironment.AmIBlueCon;
        public static bool IsFortressMode => RecoveryEnvironment.AmIPE;
        public static bool IsPortable => !IsInstalled;

        /// <summary>
        /// Read on first use and cached for the rest of the process. IsHosted, the two Resolved
        /// properties and Load all go through it.
        /// </summary>
        private static MelsaRa.Shared.Lib.Base.Support.SharedToolHosting? _Hosting = null;

        /// <summary>Parent-product context (null when standalone).</summary>
        public static MelsaRa.Shared.Lib.Base.Support.SharedToolHosting Hosting
            => _Hosting ??= MelsaRa.Shared.Lib.Base.Support.SharedToolHosting.Read(SharedGlobals.SharedToolId);
        public static bool IsHosted => Hosting.IsHosted;

        /// <summary>Effective UI culture, resolved through the hosting context
        /// from the user's own language.</summary>
        public static string ResolvedLanguageCulture => Hosting.ResolveLanguageCulture(UserSettings?.Language);

        /// <summary>Effective view mode, resolved through the hosting context
        /// from the user's own view mode.</summary>
        public static MelsaRa.Shared.Lib.Base.Settings.SettingsBase.AppViewModeEnum ResolvedAppViewMode
            => Hosting.ResolveViewMode(UserSettings?.AppViewMode ?? default);

        /// <summary>
        /// Persisted language preference. Setter saves immediately.
        /// Empty string when no language is set.
        /// </summary>
        public static string Language
        {
            // Falls back to an empty string when there is no settings object or it holds no
            // language.
            get => UserSettings?.Language ?? string.Empty;
            set
            {
                // Writes only on a real change, so setting the same language again causes no disk
                // write.
                if (UserSettings.Language != value)
                {
                    UserSettings.Language = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// Persisted winget feature switch (on by default). Setter saves immediately.
        /// </summary>
        public static bool WingetFeatureEnabled
        {
            // With no settings object, the feature counts as enabled.
            get => UserSettings?.WingetFeatureEnabled ?? true;
            set
            {
                // Does nothing when there is no settings object, and saves only when the value
                // actually changes.
                if (UserSettings != null && UserSettings.WingetFeatureEnabled != value)
                {
                    UserSettings.WingetFeatureEnabled = value;
                    Save();
                }
            }
        }
        public static bool IsWingetAvailable => WingetManager.IsWingetAvailable;
        /// <summary>
        /// True only when the user left the feature on and winget is present. Either one being
        /// false makes the feature unusable.
        /// </summary>
        public static bool WingetFeatureUsable => WingetFeatureEnabled && IsWingetAvailable;

        /// <summary>
        /// Null until IsInstalled is first read. After that the answer stays fixed for the process.
        /// </summary>
        private static bool? _IsInstalled = null;
        public static bool IsInstalled
        {
            get
            {
                // Because of short-circuiting, fortress mode or the blue-con environment reports
                // not installed without touching the registry. Otherwise the registry lookup for
                // the install display name decides.
                _IsInstalled ??= !IsFortressMode && !IsBlueCon && GetProductInstalled(SharedGlobals.InstallDisplayName).Item1;
                return (bool)_IsInstalled;
            }
        }
        /// <summary>
        /// Looks for an uninstall entry whose DisplayName equals product exactly, by case-sensitive
        /// equality. Returns whether one was found, plus its install folder, or (false, null) when
        /// none matches.
        /// </summary>
        internal static Tuple<bool, string?> GetProductInstalled(string product)
        {
            (RegistryKey Key, string Path)[] locations =
            [
                (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall")
            ];
            // Tries the roots in order: the machine list, the 32-bit machine list under
            // Wow6432Node, then the current user's list. The first match wins.
            foreach (var (baseKey, path) in locations)
            {
                RegistryKey? uninstallKey = null;
                RegistryKey? appKey = null;
                try
                {
                    uninstallKey = baseKey.OpenSubKey(path, false);
                    // When this root has no uninstall key, the loop moves on to the next root.
                    if (uninstallKey is null) continue;
                    foreach (string appKeyName in uninstallKey.GetSubKeyNames())
                    {
                        appKey = uninstallKey.OpenSubKey(appKeyName);
                        if (appKey is not null && appKey.GetValue("DisplayName")?.Equals(product) == true)
                        {
                            string? location = appKey.GetValue("InstallLocation") as string;
                            if (string.IsNullOrEmpty(location))
                            {
                                string? uninstallString = appKey.GetValue("UninstallString") as string;
                                if (!string.IsNullOrEmpty(uninstallString))
                                {
                                    location = Path.GetDirectoryName(uninstallString);
                                }
                            }
                            // Returning here runs the finally block, which closes both the matched
                            // subkey and its parent.
                            return new Tuple<bool, string?>(true, location);
                        }
                        // A subkey that does not match is closed at once and the variable cleared,
                        // so the finally block does not close it a second time.
                        appKey?.Close();
                        appKey = null;
                    }
                }
                finally
                {
                    appKey?.Close();
                    uninstallKey?.Close();
                }
            }
            return new Tuple<bool, string?>(false, null);
        }
        /// <summary>
        /// Order matters: the installed-package baseline is refreshed first, so the file that gets
        /// written carries it.
        /// </summary>
        public static void Save()
        {
            SetInstalledApplications();
            SaveUserSettings();
        }
        public static bool SaveUserSettings()
        {
            lock (SaveLock)
            {
                try
                {
                    WriteSettingsFile();
                }
                catch (Exception ex)
                {
                    // The first failure is logged only as info because a retry follows.
                    Log?.Info("Saving settings to '{0}' failed ({1}) — repairing file access and retrying.", ConfigFullPathFilename, ex.Message);
                    // Clears the read-only bit and re-grants access, then tries exactly one more
                    // write. A second failure returns false instead of throwing.
                    TryRepairConfigFileAccess();
                    try
                    {
                        WriteSettingsFile();
                    }
                    catch (Exception retryEx)
                    {
                        Log?.Error("Saving settings to '{0}' failed after repair: {1}", ConfigFullPathFilename, retryEx.Message);
                        return false;
                    }
                }
                // After a successful write, only an administrator run calls
                // AllowAuthenticatedUserAccess, and its result is ignored.
                if (UserRole.IsAdministrator)
                {
                    _ = UserSettings.AllowAuthenticatedUserAccess();
                }
                Log?.Info("Settings saved to '{0}'.", ConfigFullPathFilename);
                return true;
            }
        }

        /// <summary>Serializes the user settings into the config file.</summary>
        private static void WriteSettingsFile()
        {
            // Exceptions are not caught here; SaveUserSettings catches them and decides on repair
            // and retry.
            using var stream = LockedFile.CreateTextFile(UserSettings.GetConfigFilename());
            XmlSerializer.FromTypes([typeof(UserSettings)])?[0]?.Serialize(stream, UserSettings);
        }

        /// <summary>Best-effort: clear a read-only attribute on the config file, then re-grant
        /// access to authenticated users. Never throws.</summary>
        private static void TryRepairConfigFileAccess()
        {
            try
            {
                string path = ConfigFullPathFilename;
                // When the file does not exist, there is nothing to repair.
                if (!File.Exists(path)) return;
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                {
                    Log?.Info("Clearing read-only attribute on '{0}'.", path);
                    // Only the read-only bit is cleared, so ReadOnly|Archive becomes Archive.
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }
                _ = UserSettings.AllowAuthenticatedUserAccess();
            }
            catch (Exception ex)
            {
                Log?.Info("Repairing settings file access failed: {0}", ex.Message);
            }
        }
        public static void SetInstalledApplications(bool forceUpdate = false)
        {
            // Nothing changes when the user has turned off checking for new or changed apps.
            if (UserSettings.CheckForNewOrChangedApplications)
            {
                // A forced update or an empty baseline takes fresh fingerprints of all apps.
                // Otherwise the existing baseline is upgraded only when the package list has
                // entries and the baseline is reported as needing it; in every other case it is
                // kept.
                if (forceUpdate || UserSettings.InstalledApplications.Count == 0)
                {
                    UserSettings.InstalledApplications = App.AppPackageList.GetFingerPrintsOfApps();
                }
                else if (App.AppPackageList.Count > 0 && AppPackageList.BaselineNeedsUpgrade(UserSettings.InstalledApplications))
                {
                    UserSettings.InstalledApplications = App.AppPackageList.UpgradeBaseline(UserSettings.InstalledApplications);
                }
            }
        }
        /// <summary>
        /// True only when Load found no readable settings file.
        /// </summary>
        public static bool IsFirstRun { get; private set; }
        public static void Load()
        {
            // Any read or parse failure gives null here, so a corrupt file is treated the same as
            // a missing one.
            UserSettings? usersets = LoadConfigFile(UserSettings.GetConfigFilename());

            if (usersets == null)
            {
                // Defaults come from the hosting context. Nothing is written to disk at this
                // point.
                usersets = new UserSettings() { };
                IsFirstRun = true;
                Hosting.ApplyDefaults(usersets);
                UserSettings = usersets;
            }
            else
            {
                UserSettings = usersets;
                // When detaching from a host changes the loaded settings, they are saved at once.
                // SaveUserSettings is used, so the app baseline is not refreshed.
                if (Hosting.DetachFromHost(usersets))
                {
                    SaveUserSettings();
                }
            }
        }
        private static UserSettings? LoadConfigFile(string filename)
        {
            try
            {
                using FileStream stream = new(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                XmlSerializer? serializer = XmlSerializer.FromTypes([typeof(UserSettings)])?[0];
                using XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings() { XmlResolver = null });
                // The reader was created with XmlResolver set to null, so no external resources
                // are resolved while the XML is read.
                UserSettings? retVal = (UserSettings?)serializer?.Deserialize(reader);
                reader.Close();
                stream.Close();
                return retVal;
            }
            catch
            {
                // Any exception, such as a missing file, denied access or malformed XML, becomes
                // null for Load to handle.
                return null;
            }
        }
    }
}
