/*
 * Tracks a one-time hint by whether a marker file exists in the given data path. IsDue checks only
 * that the file exists, and MarkShown creates the folder and writes the file.
 */
using System.Globalization;
using System.IO;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.Premium.Lib.KeepRemoved;

/// <summary>
/// The first hint about closing to the tray. A file in the application data path decides whether it is still due, so
/// it is shown once per data path.
/// </summary>
internal static class TrayCloseHint
{
    private const string FileName = "TrayClose.HintShown";

    private static string FilePath(string dataPath) => Path.Combine(dataPath, FileName);

    public static bool IsDue(string dataPath) => !File.Exists(FilePath(dataPath));

    public static void MarkShown(string dataPath)
    {
        try
        {
            Directory.CreateDirectory(dataPath);
            // The content is only the local time in sortable form, and no code here reads it back.
            File.WriteAllText(FilePath(dataPath), DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            // The hint just shows again next time, logged for diagnosis.
            Log?.Info("Tray: the close hint could not be marked as shown: {0}", ex.Message);
        }
    }
}
