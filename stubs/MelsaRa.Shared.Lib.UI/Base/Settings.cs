// Stand-in for the maker's library MelsaRa.Shared.Lib.Base (settings): the base of a program's saved user settings.
using System.IO;
using System.Xml.Serialization;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MelsaRa.Shared.Lib.Base.Settings;

public abstract class SettingsBase
{
    public enum AppViewModeEnum { Light, Dark, System, HighContrastDark, HighContrastSystem }

    /// <summary>The full name of the file the settings are saved in.</summary>
    public abstract string GetConfigFilename();

    /// <summary>Lets authenticated users read and write the settings file (for one file shared by an elevated and a normal run).</summary>
    public bool AllowAuthenticatedUserAccess()
    {
        string file = GetConfigFilename();
        if (!OperatingSystem.IsWindows() || !File.Exists(file)) return false;
        try
        {
            var info = new FileInfo(file);
            FileSecurity security = info.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                FileSystemRights.Modify, AccessControlType.Allow));
            info.SetAccessControl(security);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return false;
        }
    }
}

/// <summary>The settings every program has: language, view mode, log switch and the host it was first set up by.</summary>
public abstract class BasicUserSettings : SettingsBase
{
    public string Language { get; set; } = string.Empty;
    public AppViewModeEnum AppViewMode { get; set; } = AppViewModeEnum.System;
    public bool LogEnabled { get; set; }
    public string? HostName { get; set; }

    /// <summary>The saved placement of the main window.</summary>
    public string? WindowPosition { get; set; }
}

public static class SettingsExtensions
{
    /// <summary>A deep copy made by writing the settings as XML and reading them back.</summary>
    public static T Clone<T>(this T settings) where T : SettingsBase
    {
        var serializer = new XmlSerializer(settings.GetType());
        using var text = new StringWriter();
        serializer.Serialize(text, settings);
        using var reader = new StringReader(text.ToString());
        return (T)serializer.Deserialize(reader)!;
    }

    /// <summary>True when both settings give the same XML.</summary>
    public static bool IsIdentical<T>(this T settings, T other) where T : SettingsBase
    {
        if (other == null || settings.GetType() != other.GetType()) return false;
        var serializer = new XmlSerializer(settings.GetType());
        using var first = new StringWriter();
        using var second = new StringWriter();
        serializer.Serialize(first, settings);
        serializer.Serialize(second, other);
        return first.ToString() == second.ToString();
    }
}

/// <summary>The settings of the update check.</summary>
public interface IUpdateSettings
{
    bool UpdateCheckEnabled { get; set; }
}
