/*
 * Holds the result of planning the undo of one installation log: counts of operations already gone
 * or left alone, and the targets to remove, each carrying its own block verdict. Each target
 * exposes a hash-based id that the UI and the elevated helper can both compute. It also converts
 * to a DTO that carries only its kind, path, value and registry view.
 */
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.Recording;

using System.Security.Cryptography;
using System.Text;

namespace MelsaRa.AppBuster.Premium.Lib.Recording;

/// <summary>What the rollback would do. Presented to the user before anything is changed.</summary>
public sealed class RollbackPlan
{
    public RollbackPlan(InstallationLog log)
    {
        Log = log;
    }

    public InstallationLog Log { get; }

    /// <summary>Operations that were undone either way – already gone, or removed with this pass.</summary>
    public Int32 AlreadyGone { get; set; }

    /// <summary>Operations that are still in place but not tied to this log, and so were left untouched.</summary>
    public Int32 NotUndone { get; set; }

    /// <summary>
    /// Removable filters this list lazily, so it reflects Block values set after the plan was
    /// built.
    /// </summary>
    public List<RollbackTarget> Targets { get; } = [];

    /// <summary>Targets that may actually be removed.</summary>
    public IEnumerable<RollbackTarget> Removable => Targets.Where(t => !t.IsBlocked);
}

/// <summary>
/// One thing from a log that the rollback will remove. The reasons that block a target are evaluated by the
/// engine when the plan is built, so the unprivileged side and the helper work from the same verdict.
/// </summary>
public sealed class RollbackTarget
{
    public RollbackTarget(LogRollbackTargetKind kind, String path, String? value = null)
    {
        Kind = kind;
        // A null path is rejected here because MakeId calls ToUpperInvariant on it.
        Path = path ?? throw new ArgumentNullException(nameof(path));
        Value = value;
    }

    public LogRollbackTargetKind Kind { get; }
    public String Path { get; }
    public String? Value { get; }
    /// <summary>The registry view of a key target, as recorded.</summary>
    public Microsoft.Win32.RegistryView View { get; init; }

    /// <summary>
    /// For <see cref="LogRollbackTargetKind.Directory"/>: how many files the removal will delete in total.
    /// </summary>
    public Int32 Files { get; set; }

    /// <summary>
    /// For <see cref="LogRollbackTargetKind.RegistryKey"/>: how many keys the removal will delete in total,
    /// the key itself including. <c>0</c> means the log did not record the removal's size.
    /// </summary>
    public Int32 SubKeys { get; set; }

    /// <summary>
    /// Another installation's changes that this one rides on; the default value when the target may be removed.
    /// </summary>
    public RollbackBlock Block { get; set; }
    public String? BlockDetail { get; set; }

    /// <summary>
    /// Any Block value other than its default counts as blocked.
    /// </summary>
    public Boolean IsBlocked => Block != default;

    /// <summary>True when the target can only be removed with administrator rights.</summary>
    public Boolean NeedsAdministrator { get; set; }

    /// <summary>A stable handle for the UI – the same one the elevated helper computes for itself.</summary>
    public String Id => MakeId(Kind, Path, Value);

    public static String MakeId(LogRollbackTargetKind kind, String path, String? value)
    {
        // The path is upper-cased so that ids ignore path case, and a null value hashes like an
        // empty one; for example, Directory with C:\App and no value hashes the text
        // "Directory|C:\APP|".
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(kind + "|" + path.ToUpperInvariant() + "|" + (value ?? String.Empty)));
        // Only the first 12 of the 32 hash bytes are used, giving an id of 24 upper-case hex
        // characters.
        return Convert.ToHexString(bytes, 0, 12);
    }

    /// <summary>
    /// The file and key counts, the block verdict and the administrator flag are not carried in the
    /// DTO.
    /// </summary>
    public LogRollbackTargetDto ToDto() => new()
    {
        Kind = Kind,
        Path = Path,
        Value = Value,
        View = View,
    };

    public override String ToString()
        => Kind + " " + Path + (Value is null ? String.Empty : " [" + Value + "]") + (IsBlocked ? " (blocked: " + Block + ")" : String.Empty);
}
