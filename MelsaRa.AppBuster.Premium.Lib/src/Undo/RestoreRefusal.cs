namespace MelsaRa.AppBuster.Premium.Lib.Undo;

/// <summary>Why a restore was refused.</summary>
public enum RestoreRefusal { Failed, NotFound, Tampered, Conflicts, NotTrusted, InstallerFailed, InstallerCancelled }
