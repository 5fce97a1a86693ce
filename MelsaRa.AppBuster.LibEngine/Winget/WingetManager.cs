using System.Diagnostics;

namespace MelsaRa.AppBuster.LibEngine.Winget;

///<summary>
///Asks winget which installed packages have upgrades ("winget upgrade"), parses its table and
///matches the upgrades to installed apps by name.
///</summary>
public static class WingetManager
{
    ///<summary>One upgrade that winget offers.</summary>
    public sealed class WingetPackageInfo
    {
        public string Name { get; init; } = string.Empty;
        public string Id { get; init; } = string.Empty;
        public string InstalledVersion { get; init; } = string.Empty;
        public string AvailableVersion { get; init; } = string.Empty;
        public string? Source { get; init; }
    }

    ///<summary>Whether winget.exe can be found for this account.</summary>
    public static bool IsWingetAvailable => _Available ??= FindWinget() != null;

    public static List<WingetPackageInfo> GetAvailableUpgrades() => GetAvailableUpgradesCached(CancellationToken.None);

    ///<summary>The upgrade list, asked once until <see cref="ResetUpgradeCache"/>.</summary>
    public static List<WingetPackageInfo> GetAvailableUpgradesCached(CancellationToken cancellationToken)
    {
        lock (Sync)
        {
            if (_Cache != null)
                return _Cache;
        }
        string? output = Run("upgrade --include-unknown --accept-source-agreements --disable-interactivity", cancellationToken);
        List<WingetPackageInfo> upgrades = output == null ? [] : ParseUpgradeTable(output);
        lock (Sync)
            _Cache = upgrades;
        return upgrades;
    }

    public static void ResetUpgradeCache()
    {
        lock (Sync)
            _Cache = null;
    }

    ///<summary>
    ///The upgrade whose name is the app's name, or starts with it or it with the upgrade's name
    ///(e.g. a version in one of them), among the ids not yet claimed; an exact name wins.
    ///</summary>
    public static WingetPackageInfo? FindMatchingUpgrade(string? displayName, string? version,
        IEnumerable<WingetPackageInfo> upgrades, ISet<string> claimed)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            return null;
        string name = Normalize(displayName);
        List<WingetPackageInfo> open = upgrades.Where(u => !claimed.Contains(u.Id)).ToList();
        WingetPackageInfo? exact = open.FirstOrDefault(u => Normalize(u.Name) == name);
        if (exact != null)
            return exact;
        // Winget shortens long names with "…"; such a name is compared as a prefix.
        return open.FirstOrDefault(u =>
        {
            string other = Normalize(u.Name.TrimEnd('…'));
            return other.Length >= 4 && (name.StartsWith(other, StringComparison.Ordinal) || other.StartsWith(name, StringComparison.Ordinal))
                   && (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(u.InstalledVersion) || u.InstalledVersion == "Unknown"
                       || u.InstalledVersion.TrimEnd('…').StartsWith(version, StringComparison.OrdinalIgnoreCase)
                       || version.StartsWith(u.InstalledVersion.TrimEnd('…'), StringComparison.OrdinalIgnoreCase));
        });
    }

    ///<summary>
    ///Reads the table of "winget upgrade": the header line gives the column starts (its names
    ///are localized, so only their positions are used), the dashes line separates it from the
    ///rows, and the summary lines after the rows are left out.
    ///</summary>
    public static List<WingetPackageInfo> ParseUpgradeTable(string output)
    {
        List<WingetPackageInfo> result = [];
        // Progress spinners end with a carriage return; only the text after the last one counts.
        string[] lines = output.Replace("\r\n", "\n").Split('\n').Select(l => l[(l.LastIndexOf('\r') + 1)..]).ToArray();
        int dashes = Array.FindIndex(lines, l => l.Trim().Length > 10 && l.Trim().All(c => c == '-'));
        if (dashes < 1)
            return result;
        string header = lines[dashes - 1];
        List<int> starts = [];
        for (int i = 0; i < header.Length; i++)
        {
            if (header[i] != ' ' && (i == 0 || header[i - 1] == ' '))
                starts.Add(i);
        }
        if (starts.Count < 4)
            return result;
        for (int row = dashes + 1; row < lines.Length; row++)
        {
            string line = lines[row];
            if (line.Length <= starts[3] || string.IsNullOrWhiteSpace(line))
                break;
            string Column(int index)
            {
                int start = starts[index];
                int end = index + 1 < starts.Count ? Math.Min(starts[index + 1], line.Length) : line.Length;
                return start >= line.Length ? string.Empty : line[start..end].Trim();
            }
            string id = Column(1);
            if (id.Length == 0 || id.Contains(' '))
                break;
            result.Add(new WingetPackageInfo
            {
                Name = Column(0),
                Id = id,
                InstalledVersion = Column(2),
                AvailableVersion = Column(3),
                Source = starts.Count > 4 ? Column(4) : null
            });
        }
        return result;
    }

    ///<summary>Runs winget with the arguments and returns its output, or null when it could not run.</summary>
    internal static string? Run(string arguments, CancellationToken cancellationToken)
    {
        string? winget = FindWinget();
        if (winget == null)
            return null;
        using Process process = new()
        {
            StartInfo = new ProcessStartInfo(winget, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            }
        };
        process.Start();
        Task<string> output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        _ = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            process.WaitForExitAsync(cancellationToken).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }
        return output.GetAwaiter().GetResult();
    }

    internal static string? FindWinget()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        string alias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "winget.exe");
        return File.Exists(alias) ? alias : null;
    }

    private static string Normalize(string name)
        => new string(name.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == '.' || c == ' ').ToArray()).Trim();

    private static readonly object Sync = new();
    private static bool? _Available;
    private static List<WingetPackageInfo>? _Cache;
}
