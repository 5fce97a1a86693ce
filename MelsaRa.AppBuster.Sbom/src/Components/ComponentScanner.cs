/*
 * Decides which inventory programs to search, searches each one's declared installation folder in
 * parallel for files the rule set treats as candidates, and turns the matches into component
 * records on a copy of each program. Scan normalizes every folder, refuses empty, broad, missing
 * or late ones, and shares one lazily computed FolderResult per distinct folder among the programs
 * that declare it. ScanFolder walks the tree within a depth limit, an entry limit and a deadline
 * shared by the whole run, then Identify groups the matched files by rule and version. Counts of
 * what was and wasn't searched go into a summary on the returned inventory.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Enumeration;

namespace MelsaRa.AppBuster.Sbom.Components;

/// <summary>
/// Identifies components embedded inside installed programs from their file system, something a
/// software list cannot show: Chromium and Electron self-update in place, so their files change
/// under an unchanged registry entry. Each program's installation folder is searched for the
/// libraries it ships (<c>libcef.dll</c>, <c>electron.exe</c>, ...) and for the identities
/// Chromium records about itself on disk (<c>Last Version</c>,
/// <c>chrome_100_percent.pak</c>).
/// </summary>
/// <remarks>
/// Two cautions are load-bearing here:
/// <list type="bullet">
/// <item>The folder search is bounded and only ever aimed at a folder the program itself
/// declared. A file search means "within this depth, these many entries, by this point in
/// time" — never "whatever happened to be found" (CWE-400).</item>
/// <item>The broadest folders are never searched at all. A search of Program Files itself
/// would attribute every library under it to a single program.</item>
/// </list>
///
/// The searched set is deliberately narrower than the inventory: only desktop programs
/// and Store apps that are neither frameworks nor system apps.
/// </remarks>
public sealed class EmbeddedComponentScanner
{
    /// <summary>Reads the product and file version of a file.</summary>
    public delegate (string? ProductVersion, string? FileVersion) VersionReader ( string path );

    /// <summary>
    /// Supplies IsCandidate, Match, VersionOf and the Purl and CPE builders used below.
    /// </summary>
    private readonly ComponentRuleSet _Rules;
    private readonly ComponentScanOptions _Options;
    /// <summary>
    /// Injectable so the version lookup can be replaced; any exception it throws is swallowed by
    /// SafeRead.
    /// </summary>
    private readonly VersionReader _ReadVersion;
    /// <summary>
    /// Held normalized, non-empty and free of case-insensitive duplicates, so IsTooBroad can
    /// compare them by plain case-insensitive equality with a folder normalized the same way.
    /// </summary>
    private readonly IReadOnlyList<string> _BroadFolders;

    public EmbeddedComponentScanner(
        ComponentRuleSet?             rules         = null,
        ComponentScanOptions?         options       = null,
        VersionReader?                readVersion   = null,
        IEnumerable<string>?          broadFolders  = null
    )
    {
        _Rules         = rules   ?? ComponentRuleSet.Default;
        _Options       = options ?? new ComponentScanOptions();
        _ReadVersion   = readVersion ?? ReadVersionInfo;
        // Normalize turns unusable entries into empty strings, which the Where drops; a relative
        // entry such as Apps\Tool is discarded rather than compared.
        _BroadFolders  = (broadFolders ?? DefaultBroadFolders())
                                                              .Select(Normalize)
                                                              .Where(f => f.Length > 0)
                                                              .Distinct(StringComparer.OrdinalIgnoreCase)
                                                              .ToList();
    }

    // =====================================================================================
    //  Which programs are searched
    // =====================================================================================

    /// <summary>
    /// Programs are searched only when they are desktop programs, or Store apps that are
    /// neither frameworks nor system apps.
    /// </summary>
    public static bool IsSearched ( InventoryItem item )
    {
        // Orphaned desktop or Windows apps, defect apps and staged remnants fall to the default
        // arm and are never searched.
        return item.Kind switch
        {
            InventoryItemKind.DesktopApp
                => true,

            // Store frameworks and system apps are not software someone chose to install.
            InventoryItemKind.WindowsApp
                => !item.IsFramework && !item.IsSystemApp,

            _
                => false
        };
    }

    // =====================================================================================
    //  Scan
    // =====================================================================================

    /// <summary>
    /// The outcome of searching one folder.
    /// </summary>
    private sealed record FolderResult ( ComponentScanStatus Status, IReadOnlyList<EmbeddedComponent>? Components, long Entries );

    public SoftwareInventory Scan
    (
        SoftwareInventory             inventory,
        Func<InventoryItem, string>?  folderOf      = null,
        CancellationToken             cancellation  = default
    )
    {
        // Callers can aim the search elsewhere than the install location; whatever the function
        // returns still passes through Normalize and the refusals below.
        folderOf ??= item => item.InstallLocation;

        var stopwatch = Stopwatch.StartNew();
        // One deadline for the whole run, shared by every folder: programs reached after it get
        // TimeLimit, and a folder being walked when it passes ends Truncated.
        var deadline  = DateTime.UtcNow + _Options.TimeLimit;
        var items     = inventory.Items;
        // Filled by index, so the returned items keep the inventory's order however the parallel
        // iterations finish.
        var result    = new InventoryItem[items.Count];

        // Programs that share a folder have it searched once; each is given the result.
        var folders   = new ConcurrentDictionary<string, Lazy<FolderResult>>(
                                                                                StringComparer.OrdinalIgnoreCase
                                                                            );
        // Summed with Interlocked because folder scans run on several threads; each distinct
        // folder adds its entries once.
        long entries  = 0;

        // Math.Max maps a Parallelism of zero or below, including -1, to 1, so such a setting runs
        // sequentially instead of being rejected by ParallelOptions. A cancelled token makes
        // Parallel.For throw rather than return a partial inventory.
        Parallel.For
        (
            0, items.Count,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max( 1, _Options.Parallelism ),
                CancellationToken      = cancellation,
            },
            i =>
            {
                var item = items[i];

                if ( !IsSearched( item ) )
                {
                    // Programs outside IsSearched end with no components, even if the inventory
                    // already carried some for them.
                    result[i] = item with
                    {
                        ComponentScan    = ComponentScanStatus.NotApplicable,
                        Components       = null,
                    };
                    return;
                }

                // Normalizing before the dictionary lookup makes C:\Apps\Tool\ and c:\apps\tool
                // one key, so they share one search.
                var folder = Normalize( folderOf( item ) );

                // Order matters: the string tests come before the disk check, and the deadline
                // comes last, so a program whose folder is unusable is reported for that reason
                // rather than as TimeLimit; an empty install location gives NoFolder even after
                // the deadline.
                ComponentScanStatus? refusal =
                    folder.Length == 0 ? ComponentScanStatus.NoFolder :
                    IsTooBroad( folder ) ? ComponentScanStatus.FolderTooBroad :
                    !Directory.Exists( folder ) ? ComponentScanStatus.FolderMissing :
                    DateTime.UtcNow > deadline ? ComponentScanStatus.TimeLimit :
                    null;

                if ( refusal is not null )
                {
                    result[i] = item with { ComponentScan = refusal.Value, Components = null };
                    return;
                }

                // GetOrAdd may run its factory more than once under contention but keeps a single
                // Lazy, whose default thread-safe mode runs ScanFolder at most once; other
                // programs with the same folder wait on Value until it finishes.
                var scan =
                    folders.GetOrAdd
                             (
                                 folder,
                                 key => new Lazy<FolderResult>
                                                   (
                                                       () =>
                                                       {
                                                           var r = ScanFolder( key, deadline, cancellation );
                                                           // Inside the Lazy, so a folder shared by three
                                                           // programs adds its entries once, not three times.
                                                           Interlocked.Add( ref entries, r.Entries );
                                                           return r;
                                                       }
                                                   )
                             ).Value;

                // Programs sharing a folder receive the same Status and the same Components list
                // instance.
                result[i] = item with
                {
                    ComponentScan  = scan.Status,
                    Components     = scan.Components,
                };
            }
        );

        // Duration covers the parallel loop only; building the summary is not timed.
        stopwatch.Stop();

        var items2     = result.ToList();
        // IsSearched can be recomputed on the copies because the with expressions above change
        // only ComponentScan and Components.
        var considered = items2.Where( IsSearched ).ToList();

        // Error counts toward ProgramsConsidered but toward none of the three status counts below.
        // Component counts are per program: a folder with two components shared by three programs
        // adds 6 to ComponentsFound, while its entries count once in EntriesVisited.
        var summary = new ComponentScanSummary
        {
            ProgramsConsidered      = considered.Count,
            ProgramsScanned         = considered.Count( i => i.ComponentScan is ComponentScanStatus.Scanned or ComponentScanStatus.Truncated ),
            ProgramsWithoutFolder   = considered.Count( i => i.ComponentScan is ComponentScanStatus.NoFolder
                                                                          or ComponentScanStatus.FolderMissing
                                                                          or ComponentScanStatus.FolderTooBroad ),
            ProgramsSkippedByTimeLimit = considered.Count( i => i.ComponentScan == ComponentScanStatus.TimeLimit ),
            ProgramsWithComponents  = considered.Count( i => i.Components is { Count: > 0 } ),
            ComponentsFound         = considered.Sum( i => i.Components?.Count ?? 0 ),
            ComponentsWithoutVersion= considered.Sum( i => i.Components?.Count( c => c.Version is null ) ?? 0 ),
            EntriesVisited          = Interlocked.Read( ref entries ),
            Duration                = stopwatch.Elapsed,
        };

        // Items that were not considered are returned too, marked NotApplicable.
        return inventory with
        {
            Items         = items2,
            ComponentScan = summary,
        };
    }

    private FolderResult ScanFolder ( string folder, DateTime deadline, CancellationToken cancellation )
    {
        // Checked again because time can pass between the caller's test and this call; a late
        // folder returns TimeLimit with no entries.
        if ( DateTime.UtcNow > deadline )
            return new FolderResult( ComponentScanStatus.TimeLimit, null, 0 );

        // Written only by the predicates, which the enumeration calls on this thread as ToList
        // pulls entries, so no locking is needed; once set, stopped stays set.
        long visited  = 0;
        var  stopped  = false;

        // Skipping Offline entries avoids touching files not held locally, IgnoreInaccessible
        // skips folders that deny access instead of throwing, and MaxRecursionDepth caps how deep
        // the walk goes.
        try
        {
            // No symlink following, ever: that is how a search is turned against its own
            // machine (CWE-59). And no IO error is fatal to the rest of the scan (CWE-703).
            var enumeration =
                new EnumerationOptions
                {
                    RecurseSubdirectories      = true,
                    MaxRecursionDepth          = _Options.MaxDepth,
                    IgnoreInaccessible         = true,
                    AttributesToSkip           = FileAttributes.ReparsePoint | FileAttributes.Offline,
                    ReturnSpecialDirectories   = false,
                };

            // Every entry, file or directory, passes ShouldIncludePredicate and so counts toward
            // the budget; ShouldRecursePredicate keeps the walk out of folders named in
            // ExcludedFolderNames and, once stopped, out of any further folder. ToList gathers all
            // matching paths before Identify runs.
            var files =
                new FileSystemEnumerable<string>
                            (
                                folder,
                                ( ref FileSystemEntry e ) => e.ToFullPath(),
                                enumeration
                            )
                            {
                                ShouldIncludePredicate =
                                    ( ref FileSystemEntry e ) =>
                                    {
                                        // After the budget is hit, later entries are rejected
                                        // before being counted, so Entries ends at most one past
                                        // the limit.
                                        if ( stopped )
                                            return false;

                                        // The budget is counted before the file is accepted,
                                        // not after it is matched, so a folder that produces
                                        // nothing is limited just as well as one that does.
                                        if ( ++visited > _Options.MaxEntriesPerFolder
                                          || visited % 1024 == 0
                                           && ( DateTime.UtcNow > deadline || cancellation.IsCancellationRequested ) )
                                        {
                                            // The && binds tighter than ||, so the entry limit is
                                            // tested on every entry while the clock and token are
                                            // read only when visited is a multiple of 1024, such
                                            // as 1024 or 2048. With a limit of 5000, the 5001st
                                            // entry sets stopped.
                                            stopped = true;
                                            return false;
                                        }

                                        // Directories are counted but never returned; a file is
                                        // returned only when the rule set calls its name a
                                        // candidate.
                                        return !e.IsDirectory && _Rules.IsCandidate( e.FileName );
                                    },

                                ShouldRecursePredicate =
                                    ( ref FileSystemEntry e ) =>
                                        !stopped && !_Options.ExcludedFolderNames.Contains( e.FileName.ToString() ),
                            }.ToList();

            // Matching is delegated to the rule set.
            return
                new FolderResult
                    (
                        stopped ? ComponentScanStatus.Truncated : ComponentScanStatus.Scanned,
                        Identify( files ),
                        visited
                    );
        }
        catch ( Exception ) when ( !cancellation.IsCancellationRequested )
        {
            // A folder can vanish between the check above and the enumeration; that is not
            // worth failing the other programs for.
            return new FolderResult( ComponentScanStatus.Error, null, visited );
        }
    }

    /// <summary>
    /// Identifies the components in a collection of candidate file paths. Internal so that
    /// the rules can be tested without a disk in sight.
    /// </summary>
    internal IReadOnlyList<EmbeddedComponent> Identify ( IEnumerable<string> files )
    {
        // Keyed by rule and version, so two files giving the same component at the same version
        // merge into one entry, while one rule at two versions yields two.
        var found = new Dictionary<(string RuleId, string? Version), EmbeddedComponent>();

        // Deterministic order, so that two files giving the same component report one
        // version, chosen the same way on every run.
        foreach ( var file in files.OrderBy( f => f, StringComparer.OrdinalIgnoreCase ) )
        {
            // Only the file name is matched, not the folder path; one file can match several rules
            // and then yields one component per rule.
            foreach ( var rule in _Rules.Match( Path.GetFileName( file.AsSpan() ) ) )
            {
                string? productVersion = null;
                string? fileVersion    = null;

                // Version resources are read only for rules that ask for them; FileName rules pass
                // null product and file versions.
                if ( rule.VersionFrom == ComponentVersionSource.VersionInfo )
                    (productVersion, fileVersion) = SafeRead( file );

                // The rule set derives the version from the path and the two read values, so it
                // may be null.
                var version = _Rules.VersionOf( rule, file, productVersion, fileVersion );

                var key = (rule.Id, version);

                if ( found.TryGetValue( key, out var component ) )
                {
                    // Records are immutable, so a copy with the longer Files list replaces the
                    // entry; its other fields stay those of the first file in sorted order.
                    found[key] = component with { Files = component.Files.Append( file ).ToList() };
                    continue;
                }

                // The ProductVersion and FileVersion kept here come from the first file for this
                // key.
                found[key] =
                    new EmbeddedComponent
                    {
                        RuleId          = rule.Id,
                        Name            = rule.Name,
                        Version         = version,
                        Purl            = ComponentRuleSet.PurlOf( rule, version ),
                        Cpe             = ComponentRuleSet.CpeOf( rule, version ),

                        // Recorded as metadata, not used as the version.
                        ProductVersion   = Clean( productVersion ),
                        FileVersion      = Clean( fileVersion ),
                        Files            = [ file ],
                    };
            }
        }

        // Sorted by name, then version; under the OrdinalIgnoreCase comparer a null version sorts
        // before any other.
        return
            found.Values
                    .OrderBy( c => c.Name, StringComparer.OrdinalIgnoreCase )
                    .ThenBy(  c => c.Version, StringComparer.OrdinalIgnoreCase)
                    .ToList();
    }

    /// <summary>
    /// Never throws. A file that cannot be read has <b>no</b> version (CWE-703).
    /// </summary>
    private (string? ProductVersion, string? FileVersion) SafeRead ( string file )
    {
        try
        {
            // Covers the default reader and any injected one; the bare catch turns every exception
            // into (null, null).
            return _ReadVersion( file );
        }
        catch
        {
            return (null, null);
        }
    }

    private static (string? ProductVersion, string? FileVersion) ReadVersionInfo ( string path )
    {
        // Throws for a missing file, which SafeRead absorbs.
        var info = FileVersionInfo.GetVersionInfo( path );
        return (info.ProductVersion, info.FileVersion);
    }

    /// <summary>
    /// Blank or whitespace-only values become null and others are trimmed, so " 1.2.3 " becomes
    /// "1.2.3".
    /// </summary>
    private static string? Clean ( string? value )
        => string.IsNullOrWhiteSpace( value ) ? null : value.Trim();

    // =====================================================================================
    //  The folders that must never be searched
    // =====================================================================================

    /// <summary>
    /// True when a folder is so broad that searching it would attribute other programs'
    /// libraries to the program that declared it, such as Program Files itself.
    ///
    /// Public, with the search private, so the refusal itself can be unit-tested without
    /// enumerating an entire folder tree — enumerating a genuinely broad one is exactly what
    /// must never happen.
    /// </summary>
    public bool IsTooBroad ( string folder )
    {
        // Normalized so an input with a trailing backslash equals a stored broad folder that has
        // none.
        var value = Normalize( folder );

        // After Normalize a root such as C:\ keeps its length of three and unusable input is
        // empty, so both are refused.
        if ( value.Length <= 3 )
            return true; // A drive, a share root, or an effectively empty path.

        // Exact matches only: a program's own folder beneath a broad one, such as C:\Program
        // Files\Tool, is not refused here.
        foreach ( var broad in _BroadFolders )
        {
            if ( string.Equals( value, broad, StringComparison.OrdinalIgnoreCase ) )
                return true;
        }

        // A folder under the Windows directory holds no bundled software worth finding, and
        // searching it — system32 alone holds thousands of unversioned binaries — is
        // precisely the kind of search no time limit should be the thing stopping.
        var windows = Normalize( Environment.GetFolderPath( Environment.SpecialFolder.Windows ) );

        // The separator in the prefix test keeps siblings apart: C:\Windows and
        // C:\Windows\System32 are refused, C:\WindowsApps is not. The length check skips the test
        // when the Windows folder is unknown or a root.
        return windows.Length > 3
            && ( string.Equals( value, windows, StringComparison.OrdinalIgnoreCase )
              || value.StartsWith( windows + "\\", StringComparison.OrdinalIgnoreCase ) );
    }

    private static IEnumerable<string> DefaultBroadFolders ()
    {
        // GetFolderPath returns an empty string for a folder the system does not define, and the
        // loop below drops those.
        var special = new[]
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonProgramFiles,
            Environment.SpecialFolder.CommonProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.DesktopDirectory,
        };

        foreach ( var s in special )
        {
            var path = Environment.GetFolderPath( s );

            if ( !string.IsNullOrEmpty( path ) )
                yield return path;
        }

        // Folders that hold many programs side by side.
        var programFiles = Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles );

        if ( !string.IsNullOrEmpty( programFiles ) )
            yield return Path.Combine( programFiles, "WindowsApps" );

        var local = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData );

        if ( !string.IsNullOrEmpty( local ) )
        {
            // Both come from the local application data folder, so they are added only when that
            // folder is known.
            yield return Path.Combine( local, "Programs" );
            yield return Path.Combine( local, "Microsoft", "WindowsApps" );
        }

        // The profiles folder itself contains every user's profile.
        var profiles = Path.GetDirectoryName( Environment.GetFolderPath( Environment.SpecialFolder.UserProfile ) );

        // Path.GetDirectoryName gives the parent of the user profile, and returns null for a root
        // or empty path, which is skipped.
        if ( !string.IsNullOrEmpty( profiles ) )
            yield return profiles;
    }

    /// <summary>
    /// Returns a fully qualified path without trailing separators, or an empty string for anything
    /// unusable; the broad list and every declared folder both pass through it, so they compare
    /// equally.
    /// </summary>
    internal static string Normalize ( string? folder )
    {
        if ( string.IsNullOrWhiteSpace( folder ) )
            return string.Empty;

        // Declared folders may be wrapped in quotes and spaces: a value like  "C:\Apps\Tool\"
        // becomes C:\Apps\Tool\ here and C:\Apps\Tool at the end.
        var value = folder.Trim().Trim( '"' ).Trim();

        try
        {
            // Expanded before the qualification test, so a value that starts with an environment
            // variable can still pass it.
            value = Environment.ExpandEnvironmentVariables( value );

            // GetFullPath resolves . and .. segments, so C:\Apps\Tool\..\Tool becomes
            // C:\Apps\Tool.
            if ( Path.IsPathFullyQualified( value ) )
                value = Path.GetFullPath( value );
            else
                return string.Empty; // A relative path has no folder to be the folder of.
        }
        catch
        {
            // Any exception from expansion or resolution yields the same empty string as a blank
            // input.
            return string.Empty;
        }

        // Paths of three characters or fewer keep their trailing separator, so C:\ stays C:\
        // rather than becoming C:, which would mean the drive's current folder.
        return value.Length > 3 ? value.TrimEnd( '\\', '/' ) : value;
    }
}
