using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.AppBuster.LibEngine.History;

///<summary>
///The history file: one JSON line per entry, appended. Entries older than
///<see cref="Retention"/> are left out when listing and dropped on the next write.
///</summary>
public sealed class HistoryStore
{
    public static readonly TimeSpan Retention = TimeSpan.FromDays(730);

    public HistoryStore(string root)
    {
        Root = root;
    }

    ///<summary>The store in the "History" folder of the program's data path.</summary>
    public static HistoryStore ForDataPath(string dataPath) => new(Path.Combine(dataPath, "History"));

    public string Root { get; }

    private string FilePath => Path.Combine(Root, "history.jsonl");

    public void Record(HistoryEntry entry)
    {
        lock (_Sync)
        {
            Directory.CreateDirectory(Root);
            DateTime cutoff = DateTime.UtcNow - Retention;
            List<HistoryEntry> old = Read();
            if (old.Any(e => e.Utc < cutoff))
            {
                File.WriteAllLines(FilePath, old.Where(e => e.Utc >= cutoff)
                    .OrderBy(e => e.Utc).Select(e => JsonSerializer.Serialize(e, Options)));
            }
            File.AppendAllText(FilePath, JsonSerializer.Serialize(entry, Options) + Environment.NewLine);
        }
    }

    ///<summary>The entries since the given UTC time (all kept ones for null), newest first.</summary>
    public List<HistoryEntry> List(DateTime? sinceUtc = null)
    {
        DateTime from = sinceUtc ?? DateTime.UtcNow - Retention;
        lock (_Sync)
            return Read().Where(e => e.Utc >= from).OrderByDescending(e => e.Utc).ToList();
    }

    private List<HistoryEntry> Read()
    {
        List<HistoryEntry> result = [];
        if (!File.Exists(FilePath))
            return result;
        foreach (string line in File.ReadAllLines(FilePath))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            // A damaged line (e.g. cut off by a crash) loses only itself.
            try
            {
                if (JsonSerializer.Deserialize<HistoryEntry>(line, Options) is { } entry)
                    result.Add(entry);
            }
            catch (JsonException)
            {
            }
        }
        return result;
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly object _Sync = new();
}
