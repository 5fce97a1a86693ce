namespace MelsaRa.AppBuster.LibEngine.History;

///<summary>What was done to an app.</summary>
public enum HistoryAction
{
    Removed,
    Installed,
    Updated,
    ForcedRemoval,
    Restored,
    RolledBack
}

///<summary>How an action ended.</summary>
public enum HistoryOutcome
{
    Succeeded,
    RestartRequired,
    Partial,
    Failed,
    Cancelled
}

///<summary>One recorded action, stored as one JSON line.</summary>
public sealed class HistoryEntry
{
    public DateTime Utc { get; set; }
    public HistoryAction Action { get; set; }
    public HistoryOutcome Outcome { get; set; }
    public string App { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    public string? Scope { get; set; }
    public string? Detail { get; set; }
    public string User { get; set; } = string.Empty;
    public string Machine { get; set; } = string.Empty;
    public string? Source { get; set; }
}

///<summary>Receiver of the engine's history entries.</summary>
public interface IActionHistory
{
    void Record(HistoryEntry entry);
}

///<summary>The engine's hook: actions are reported here and passed to the installed history.</summary>
public static class ActionHistory
{
    ///<summary>Null while no history is connected; then nothing is recorded.</summary>
    public static IActionHistory? Current { get; set; }

    ///<summary>Name of the program that records, written into each entry.</summary>
    public static string? Source { get; set; }

    public static void Record(HistoryAction action, HistoryOutcome outcome, string name,
        string? version = null, string? publisher = null, string? scope = null, string? detail = null)
    {
        IActionHistory? current = Current;
        if (current == null)
            return;
        current.Record(new HistoryEntry
        {
            Utc = DateTime.UtcNow,
            Action = action,
            Outcome = outcome,
            App = name,
            Version = version,
            Publisher = publisher,
            Scope = scope,
            Detail = detail,
            User = Environment.UserName,
            Machine = Environment.MachineName,
            Source = Source
        });
    }
}
