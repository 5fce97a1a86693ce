/*
 * Keeps each installation log as a JSON file under Root, named after its start time. Save picks an
 * unused name and writes the log, List reads every file back newest first and fills Name from the
 * file name, and Delete removes one log by that name. All three map names to files through FileOf.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.AppBuster.LibEngine.Recording;

///<summary>Installation logs, one JSON file each.</summary>
public sealed class InstallationLogStore
{
    public InstallationLogStore(string root)
    {
        Root = root;
    }

    ///<summary>The current user's logs.</summary>
    public static InstallationLogStore ForUser() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelsaRa", "AppBuster", "InstallLogs"));

    public string Root { get; }

    ///<summary>Writes the log under a new name and sets it.</summary>
    public void Save(InstallationLog log)
    {
        Directory.CreateDirectory(Root);
        // Two logs that started in the same second would share a name, so the first takes the bare
        // time stamp and the next ones get -2, then -3, until no file of that name exists.
        string baseName = log.StartedUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        string name = baseName;
        for (int i = 2; File.Exists(FileOf(name)); i++)
            name = baseName + "-" + i.ToString(CultureInfo.InvariantCulture);
        log.Name = name;
        File.WriteAllText(FileOf(name), JsonSerializer.Serialize(log, Options));
    }

    ///<summary>True when at least one log file is stored.</summary>
    public bool HasLogs() => Directory.Exists(Root) && Directory.EnumerateFiles(Root, "*.json").Any();

    ///<summary>All readable logs, newest first.</summary>
    public List<InstallationLog> List()
    {
        List<InstallationLog> result = [];
        if (!Directory.Exists(Root))
            return result;
        foreach (string file in Directory.EnumerateFiles(Root, "*.json"))
        {
            // A file that is not valid JSON is skipped; errors reading the file are not caught
            // here.
            try
            {
                if (JsonSerializer.Deserialize<InstallationLog>(File.ReadAllText(file), Options) is { } log)
                {
                    // The file name overrides any Name stored inside the JSON, so Delete with this
                    // Name addresses this file.
                    log.Name = Path.GetFileNameWithoutExtension(file);
                    result.Add(log);
                }
            }
            catch (JsonException)
            {
            }
        }
        return result.OrderByDescending(l => l.StartedUtc).ToList();
    }

    public void Delete(string name)
    {
        if (File.Exists(FileOf(name)))
            File.Delete(FileOf(name));
    }

    /// <summary>
    /// Only the last path component of name is kept, so a name such as a\b maps to b.json directly
    /// in Root.
    /// </summary>
    private string FileOf(string name) => Path.Combine(Root, Path.GetFileName(name) + ".json");

    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };
}
