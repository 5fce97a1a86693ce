// Stand-in for the maker's library MelsaRa.Shared.Lib.Base (support): support text export, shared-tool hosting, recovery environment, registry helpers.
using System.Globalization;
using System.IO;
using System.Text;
using MelsaRa.Shared.Lib.Base.Settings;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>Builds the plain text a user sends to support: named lines, separators and file contents.</summary>
public class SupportText
{
    private readonly StringBuilder _Text = new();

    public SupportText(string product, string version)
    {
        _Text.AppendLine(product + " " + version);
        _Text.AppendLine(DateTime.Now.ToString("u", CultureInfo.InvariantCulture));
        AddSeparator();
    }

    public string Text => _Text.ToString();

    public void AddText(string text) => _Text.AppendLine(text);

    public void AddText(string name, string? value) => _Text.AppendLine(name + ": " + (value ?? string.Empty));

    public void AddSeparator() => _Text.AppendLine(new string('-', 60));

    public void AddFile(string name, string path)
    {
        _Text.AppendLine(name + ": " + path);
        try
        {
            _Text.AppendLine(File.Exists(path) ? File.ReadAllText(path) : "(missing)");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _Text.AppendLine("(not readable: " + e.Message + ")");
        }
    }
}

/// <summary>
/// The context of a tool started by a parent product. A host registers the tool under
/// HKCU\Software\MelsaRa\SharedTools\{id} with its name (Host) and, optionally, the language and
/// view mode it wants; without that key the tool runs standalone.
/// </summary>
public class SharedToolHosting
{
    private SharedToolHosting(string? host, string? language, string? viewMode, bool promotionsAllowed)
    {
        HostName = host;
        Language = language;
        ViewMode = viewMode;
        PromotionsAllowed = promotionsAllowed;
    }

    public string? HostName { get; }
    public string? Language { get; }
    public string? ViewMode { get; }
    public bool IsHosted => !string.IsNullOrEmpty(HostName);
    public bool PromotionsAllowed { get; }
    public string SupportText => IsHosted ? HostName! : "(standalone)";

    public static SharedToolHosting Read(string toolId)
    {
        if (!OperatingSystem.IsWindows()) return new SharedToolHosting(null, null, null, true);
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\MelsaRa\SharedTools\" + toolId);
            if (key == null) return new SharedToolHosting(null, null, null, true);
            return new SharedToolHosting(key.GetValue("Host") as string, key.GetValue("Language") as string,
                key.GetValue("ViewMode") as string, key.GetValue("Promotions") is not int p || p != 0);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return new SharedToolHosting(null, null, null, true);
        }
    }

    /// <summary>The host's language wins while hosted; otherwise the user's own.</summary>
    public string ResolveLanguageCulture(string? userLanguage) =>
        IsHosted && !string.IsNullOrEmpty(Language) ? Language! : userLanguage ?? string.Empty;

    /// <summary>The host's view mode wins while hosted; otherwise the user's own.</summary>
    public SettingsBase.AppViewModeEnum ResolveViewMode(SettingsBase.AppViewModeEnum userMode) =>
        IsHosted && Enum.TryParse(ViewMode, true, out SettingsBase.AppViewModeEnum hostMode) ? hostMode : userMode;

    /// <summary>First run: takes the host's language and view mode as the user's starting values.</summary>
    public void ApplyDefaults(BasicUserSettings settings)
    {
        if (!IsHosted) return;
        settings.HostName = HostName;
        if (!string.IsNullOrEmpty(Language)) settings.Language = Language!;
        settings.AppViewMode = ResolveViewMode(settings.AppViewMode);
    }

    /// <summary>Forgets a host that no longer hosts the tool; true when the settings changed.</summary>
    public bool DetachFromHost(BasicUserSettings settings)
    {
        if (IsHosted || string.IsNullOrEmpty(settings.HostName)) return false;
        settings.HostName = null;
        return true;
    }
}

/// <summary>Tells whether the program runs in a recovery or pre-installation environment.</summary>
public static class RecoveryEnvironment
{
    /// <summary>Windows PE sets the MiniNT key.</summary>
    public static bool AmIPE => OperatingSystem.IsWindows() && KeyExists(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\MiniNT");

    /// <summary>A recovery boot (WinRE) runs from the X: system drive.</summary>
    public static bool AmIBlueCon => OperatingSystem.IsWindows() && AmIPE &&
        string.Equals(Path.GetPathRoot(Environment.SystemDirectory), @"X:\", StringComparison.OrdinalIgnoreCase);

    private static bool KeyExists(RegistryKey root, string path)
    {
        try
        {
            using RegistryKey? key = root.OpenSubKey(path);
            return key != null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

/// <summary>Reads, writes and deletes single registry values, reporting failure instead of throwing.</summary>
public static class RegistryWrapper
{
    public static object? Read(RegistryKey root, string path, string name)
    {
        try
        {
            using RegistryKey? key = root.OpenSubKey(path, false);
            return key?.GetValue(name);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public static bool Write(RegistryKey root, string path, string name, object value, RegistryValueKind kind)
    {
        try
        {
            using RegistryKey key = root.CreateSubKey(path, true);
            key.SetValue(name, value, kind);
            return true;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>Deletes the value <paramref name="name"/> under <paramref name="path"/>; a missing value counts as deleted.</summary>
    public static bool DeleteKey(RegistryKey root, string path, string name)
    {
        try
        {
            using RegistryKey? key = root.OpenSubKey(path, true);
            key?.DeleteValue(name, false);
            return true;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}

/// <summary>Sets the culture of the program's threads.</summary>
public static class UICulture
{
    /// <summary>Sets the current and default UI culture; an empty or unknown name keeps the system's.</summary>
    public static void SetCurrentCulture(string? name)
    {
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            var culture = CultureInfo.GetCultureInfo(name);
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
        }
    }
}

public static class CountExtensions
{
    /// <summary>Formats the count with the singular text for 1 and the plural text otherwise.</summary>
    public static string DecideOnCount1orN(this int count, string one, string many) =>
        string.Format(CultureInfo.CurrentCulture, count == 1 ? one : many, count);
}
