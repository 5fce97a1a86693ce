namespace MelsaRa.AppBuster.LibEngine.Undo;

///<summary>The description of one removal backup, stored as manifest.json in its folder.</summary>
public sealed class BackupManifest
{
    public string App { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    ///<summary>Leftover, MsiProgram, ExeProgram or another kind name.</summary>
    public string Kind { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime? RestoredUtc { get; set; }
    public long TotalBytes { get; set; }
    ///<summary>Set when some files or keys could not be saved.</summary>
    public bool Partial { get; set; }
    public List<BackupFile> Files { get; set; } = [];
    public List<BackupKey> Keys { get; set; } = [];
}

///<summary>A saved file: where it was, its name inside the backup, size and SHA-256.</summary>
public sealed class BackupFile
{
    public string Original { get; set; } = string.Empty;
    public string Stored { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

///<summary>A saved registry key and the export file inside the backup.</summary>
public sealed class BackupKey
{
    public RegistryKeyRef Key { get; set; } = new(default, default, string.Empty);
    public string Stored { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}

///<summary>What a restore would meet on the machine now.</summary>
public sealed class RestoreCheck
{
    public bool Partial { get; init; }
    public bool InstalledAgain { get; init; }
    public string? InstalledVersion { get; init; }
    public IReadOnlyList<string> ExistingFiles { get; init; } = [];
    public IReadOnlyList<RegistryKeyRef> ExistingKeys { get; init; } = [];
    public bool HasConflicts => InstalledAgain || ExistingFiles.Count > 0 || ExistingKeys.Count > 0;
}

///<summary>Why a restore was refused.</summary>
public enum RestoreRefusal { Failed, NotFound, Tampered, Conflicts, NotTrusted, InstallerFailed, InstallerCancelled }

///<summary>A restore that was not done, with the reason.</summary>
public sealed class RestoreRefusedException : Exception
{
    public RestoreRefusedException(RestoreRefusal reason, string message) : base(message)
    {
        Reason = reason;
    }

    public RestoreRefusal Reason { get; }
}

///<summary>Saving and restoring registry keys; the Windows one uses reg.exe.</summary>
public interface IBackupRegistry
{
    bool KeyExists(RegistryKeyRef key);
    void Export(RegistryKeyRef key, string file);
    void Import(string file, RegistryKeyRef key);
}
