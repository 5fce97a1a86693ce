/*
 * The rules the component scan applies: which file names are candidates, which rules a file name
 * matches, how a rule's version is read, and the package URL and CPE built for a version. Default
 * holds the built-in rules. A rule's Purl and Cpe are templates in which {version} stands for the
 * version found.
 */
using System.IO.Enumeration;
using System.Text.RegularExpressions;

namespace MelsaRa.AppBuster.Sbom.Components;

/// <summary>A set of <see cref="ComponentRule" />s.</summary>
public sealed class ComponentRuleSet
{
    /// <summary>The built-in rules.</summary>
    public static ComponentRuleSet Default { get; } = new(
    [
        new ComponentRule { Id = "Chromium.Cef", Name = "Chromium Embedded Framework", Files = [ "libcef.dll" ],
                            Purl = "pkg:generic/cef@{version}", Cpe = "cpe:2.3:a:google:chrome:{version}:*:*:*:*:*:*:*" },
        new ComponentRule { Id = "Electron", Name = "Electron", Files = [ "electron.exe" ],
                            Purl = "pkg:generic/electron@{version}", Cpe = "cpe:2.3:a:electronjs:electron:{version}:*:*:*:*:*:*:*" },
        new ComponentRule { Id = "OpenSSL", Name = "OpenSSL", Files = [ "libcrypto*.dll", "libssl*.dll" ],
                            Purl = "pkg:generic/openssl@{version}", Cpe = "cpe:2.3:a:openssl:openssl:{version}:*:*:*:*:*:*:*" },
        new ComponentRule { Id = "SQLite", Name = "SQLite", Files = [ "sqlite3.dll" ],
                            Purl = "pkg:generic/sqlite@{version}", Cpe = "cpe:2.3:a:sqlite:sqlite:{version}:*:*:*:*:*:*:*" },
        new ComponentRule { Id = "zlib", Name = "zlib", Files = [ "zlib1.dll", "zlib.dll" ],
                            Purl = "pkg:generic/zlib@{version}", Cpe = "cpe:2.3:a:zlib:zlib:{version}:*:*:*:*:*:*:*" },
        new ComponentRule { Id = "Qt", Name = "Qt", Files = [ "Qt5Core.dll", "Qt6Core.dll" ],
                            Purl = "pkg:generic/qt@{version}", Cpe = "cpe:2.3:a:qt:qt:{version}:*:*:*:*:*:*:*" },
    ]);

    private readonly IReadOnlyList<ComponentRule> _Rules;

    public ComponentRuleSet(IReadOnlyList<ComponentRule> rules)
    {
        _Rules = rules;
    }

    /// <summary>Whether any rule looks for a file of this name.</summary>
    public bool IsCandidate(ReadOnlySpan<char> fileName)
        => Match(fileName).Count > 0;

    /// <summary>The rules a file name matches; the patterns may hold * and ?, case is ignored.</summary>
    public IReadOnlyList<ComponentRule> Match(ReadOnlySpan<char> fileName)
    {
        var matches = new List<ComponentRule>();
        foreach (var rule in _Rules)
            foreach (var pattern in rule.Files)
                if (FileSystemName.MatchesSimpleExpression(pattern, fileName, ignoreCase: true))
                {
                    matches.Add(rule);
                    break;
                }
        return matches;
    }

    /// <summary>
    /// The version of a found file: from its version resource (product version first) or from its
    /// file name, narrowed by the rule's pattern where it has one; null when none is found.
    /// </summary>
    public string? VersionOf(ComponentRule rule, string path, string? productVersion, string? fileVersion)
    {
        switch (rule.VersionFrom)
        {
            case ComponentVersionSource.VersionInfo:
                var text = string.IsNullOrWhiteSpace(productVersion) ? fileVersion : productVersion;
                if (string.IsNullOrWhiteSpace(text))
                    return null;
                return rule.VersionPattern is null ? text.Trim() : Capture(rule.VersionPattern, text);

            case ComponentVersionSource.FileNamePattern:
                return rule.FileNamePattern is null ? null : Capture(rule.FileNamePattern, Path.GetFileName(path));

            default:
                return null;
        }
    }

    /// <summary>The package URL for a version; without a version, the URL without one.</summary>
    public static string? PurlOf(ComponentRule rule, string? version)
        => rule.Purl is null ? null
         : version is null ? rule.Purl.Replace("@{version}", "", StringComparison.Ordinal)
         : rule.Purl.Replace("{version}", version, StringComparison.Ordinal);

    /// <summary>The CPE name for a version; without a version, any version (*).</summary>
    public static string? CpeOf(ComponentRule rule, string? version)
        => rule.Cpe?.Replace("{version}", version ?? "*", StringComparison.Ordinal);

    // The group "version" where the pattern names one, else the first group, else the whole match.
    private static string? Capture(string pattern, string text)
    {
        var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
            return null;
        var group = match.Groups["version"].Success ? match.Groups["version"] : match.Groups.Count > 1 ? match.Groups[1] : match.Groups[0];
        return group.Value;
    }
}

/// <summary>The limits of a component scan.</summary>
public sealed class ComponentScanOptions
{
    /// <summary>The time the whole run may take.</summary>
    public TimeSpan TimeLimit { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>How many folders are searched at once.</summary>
    public int Parallelism { get; init; } = Environment.ProcessorCount;

    /// <summary>How deep below a program's folder the search goes.</summary>
    public int MaxDepth { get; init; } = 6;

    /// <summary>How many entries one folder's search may visit.</summary>
    public int MaxEntriesPerFolder { get; init; } = 50_000;

    /// <summary>Folder names never entered (case is ignored).</summary>
    public ISet<string> ExcludedFolderNames { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "node_modules", ".git" };
}
