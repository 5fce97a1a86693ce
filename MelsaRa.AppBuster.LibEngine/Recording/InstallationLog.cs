using Microsoft.Win32;

namespace MelsaRa.AppBuster.LibEngine.Recording;

///<summary>What a recorded entry is.</summary>
public enum LogEntryKind
{
    Folder,
    File,
    Shortcut,
    UninstallEntry,
    Service,
    Autostart
}

///<summary>What the installation did to it.</summary>
public enum LogAction
{
    Created,
    Changed,
    Deleted
}

///<summary>One thing an installation added, changed or deleted.</summary>
public sealed class InstallationLogEntry
{
    public LogEntryKind Kind { get; set; }
    public LogAction Action { get; set; }
    ///<summary>File system path, or registry path for keys.</summary>
    public string Path { get; set; } = string.Empty;
    ///<summary>The value name of an autostart entry.</summary>
    public string? Value { get; set; }
    ///<summary>The registry view the key was recorded in: the 32-bit keys share their path with the 64-bit ones.</summary>
    public RegistryView View { get; set; }
    ///<summary>Files below a folder.</summary>
    public int Files { get; set; }
    public int SubKeys { get; set; }
}

///<summary>The record of one installation.</summary>
public sealed class InstallationLog
{
    ///<summary>The file name in the store; set when stored.</summary>
    public string Name { get; set; } = string.Empty;
    public string? ProgramName { get; set; }
    public string? Publisher { get; set; }
    public string? Version { get; set; }
    ///<summary>The setup program that was recorded.</summary>
    public string? Setup { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime FinishedUtc { get; set; }
    public List<InstallationLogEntry> Entries { get; set; } = [];
    ///<summary>Changes not kept because the log was full.</summary>
    public int Overflows { get; set; }
    ///<summary>Set when the recording ended before the setup did.</summary>
    public bool Truncated { get; set; }

    public int FileCount => Entries.Sum(e => e.Kind == LogEntryKind.Folder ? e.Files : e.Kind is LogEntryKind.File or LogEntryKind.Shortcut ? 1 : 0);

    public bool IsEmpty => Entries.Count == 0;
}
