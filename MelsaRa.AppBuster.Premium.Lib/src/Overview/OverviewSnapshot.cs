/*
 * Keeps the overview panel's last texts, tone, severity levels and cards as a JSON file, so a
 * later start can paint the panel before any scan. FilePath picks one file per scope. Save writes
 * this record through ToJson by way of a temporary file, and Load reads it back with the same
 * default serializer settings. Load gives null whenever the saved state cannot be shown as it is:
 * no file, an unreadable or damaged one, or one written under another UI culture. The caller then
 * has to build the overview anew.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Premium.Lib.Overview;

/// <summary>A finding's level and how many findings have it, as the overview showed it.</summary>
public sealed record OverviewSnapshotLevel(OverviewSeverity Level, int Count);

/// <summary>
/// One finding block as the overview showed it — id, value, statement and whether it
/// was an alert, so the block can be shown again.
/// </summary>
public sealed record OverviewSnapshotBlock(string Id, string Value, string Statement, bool Alert);

/// <summary>
/// What the overview panel shows, in a shape that can be written to disk and read back:
/// the panel paints at once when the site opens, without first scanning the system.
/// </summary>
public sealed record OverviewSnapshot
{
  /// <summary>The culture the strings were written in (a finished string cannot be translated, so it is not used then).</summary>
  public string Culture { get; init; } = string.Empty;

  /// <summary>When the status was determined.</summary>
  public DateTime Time { get; init; }

  /// <summary>The tone of the top card.</summary>
  public OverviewTone Tone { get; init; }

  /// <summary>The top card's heading (e.g. "No known problems").</summary>
  public string StatusTitle { get; init; } = string.Empty;

  /// <summary>The top card's one-sentence verdict.</summary>
  public string StatusText { get; init; } = string.Empty;

  /// <summary>Whether the security summary exists yet.</summary>
  public bool HasSecurity { get; init; }

  /// <summary>The security summary's one-line overview.</summary>
  public string SecurityFacts { get; init; } = string.Empty;

  /// <summary>Whether there are known problems in the programs.</summary>
  public bool SecurityAlert { get; init; }

  /// <summary>The levels of the severity bar.</summary>
  public List<OverviewSnapshotLevel> Levels { get; init; } = [];

  /// <summary>The bar's single word when no problems are known (e.g. "No problems").</summary>
  public string NoLevelsText { get; init; } = string.Empty;

  /// <summary>The cards below.</summary>
  public List<OverviewSnapshotBlock> Blocks { get; init; } = [];

  /// <summary>The file holding the last overview state, machine-wide when <paramref name="allUsers"/> is set, else for the user.</summary>
  /// <param name="dataPath">The application's data folder.</param>
  /// <param name="allUsers">Whether the scan is machine-wide (it then holds the whole machine).</param>
  public static string FilePath(string dataPath, bool allUsers)
  => Path.Combine(dataPath, allUsers ? "overview-state-all-users.json" : "overview-state.json");

  /// <summary>Reads the last state that was saved, or <see langword="null"/> if none is there or it cannot be used.</summary>
  /// <param name="path">The file (see <see cref="FilePath"/>).</param>
  public static OverviewSnapshot? Load(string path)
  {
    try
    {
      if (!File.Exists(path)) return null; // nothing saved yet

      // Default JsonSerializer options match those of ToJson, so property names are read exactly
      // as Save wrote them; a file holding only the JSON literal null also comes back as null
      // here.
      OverviewSnapshot? snapshot = JsonSerializer.Deserialize<OverviewSnapshot>(File.ReadAllText(path));

      // The texts are finished strings, so a file saved under "de-DE" is refused when the current
      // UI culture is "en-US", even though its JSON is sound.
      return snapshot != null && snapshot.Culture == CultureInfo.CurrentUICulture.Name ? snapshot : null; // written in another language, not usable
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) // damaged, not readable, not deserialisable
    {
      Internals.Log?.Info("Overview: last state not read: {0}", e.Message);
      return null;
    }
  }

  /// <summary>Writes the state, so the next start does not have to wait again.</summary>
  /// <param name="path">The file (see <see cref="FilePath"/>).</param>
  public void Save(string path)
  {
    try
    {
      // WriteAllText does not create folders, so the data folder is made first; CreateDirectory
      // does nothing when the folder already exists.
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);

      string tempPath = path + ".tmp"; // first its own file, so the old one is not torn when writing is interrupted
      File.WriteAllText(tempPath, ToJson());
      // Overwrite is true because the previous snapshot is normally there; the move swaps the
      // complete new file in for it.
      File.Move(tempPath, path, true);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException) // not written: nothing is lost
    {
      // Failures are only logged at Info level and not rethrown: a missing snapshot only costs the
      // next start its immediate paint.
      Internals.Log?.Info("Overview: last state not saved: {0}", e.Message);
    }
  }

  /// <summary>The JSON in which the state is written to disk.</summary>
  public string ToJson() => JsonSerializer.Serialize(this);
}
