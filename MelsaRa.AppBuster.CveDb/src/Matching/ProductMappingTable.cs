/*
 * Known identities: which CVE vendor/product a program (by name and publisher) or an embedded
 * component (by its rule id) is catalogued under. Default holds the built-in entries.
 * MappingResolver puts a mapped identity first, as certain, and adds the heuristic candidates
 * behind it.
 */

namespace MelsaRa.AppBuster.CveDb.Matching;

/// <summary>One mapped identity: a program name (prefix, case ignored) and optional publisher, or a component rule.</summary>
public sealed record ProductMapping(string Vendor, string Product, string? NamePrefix = null, string? Publisher = null, string? ComponentRule = null);

/// <summary>
/// Table of programs and components whose CVE product identity is known.
/// </summary>
public sealed class ProductMappingTable
{
    /// <summary>The built-in entries.</summary>
    public static ProductMappingTable Default { get; } = new(
    [
        new ProductMapping("google",   "chrome",             NamePrefix: "Google Chrome",          Publisher: "Google"),
        new ProductMapping("mozilla",  "firefox",            NamePrefix: "Mozilla Firefox",        Publisher: "Mozilla"),
        new ProductMapping("7-zip",    "7-zip",              NamePrefix: "7-Zip"),
        new ProductMapping("videolan", "vlc_media_player",   NamePrefix: "VLC media player",       Publisher: "VideoLAN"),
        new ProductMapping("notepad-plus-plus", "notepad++", NamePrefix: "Notepad++"),
        new ProductMapping("adobe",    "acrobat_reader_dc",  NamePrefix: "Adobe Acrobat",          Publisher: "Adobe"),
        new ProductMapping("google",   "chrome",             ComponentRule: "Chromium.Cef"),
        new ProductMapping("electronjs", "electron",         ComponentRule: "Electron"),
        new ProductMapping("openssl",  "openssl",            ComponentRule: "OpenSSL"),
        new ProductMapping("sqlite",   "sqlite",             ComponentRule: "SQLite"),
        new ProductMapping("zlib",     "zlib",               ComponentRule: "zlib"),
        new ProductMapping("qt",       "qt",                 ComponentRule: "Qt"),
    ]);

    private readonly IReadOnlyList<ProductMapping> _Entries;

    public ProductMappingTable(IReadOnlyList<ProductMapping> entries)
    {
        _Entries = entries;
    }

    /// <summary>The entry for a program: its name starts with the entry's name and, where the entry names one, its publisher contains the entry's.</summary>
    public ProductMapping? FindProgram(SoftwareComponent component)
        => _Entries.FirstOrDefault(e =>
            e.NamePrefix is not null
            && component.Name.StartsWith(e.NamePrefix, StringComparison.OrdinalIgnoreCase)
            && (e.Publisher is null || (component.Publisher?.Contains(e.Publisher, StringComparison.OrdinalIgnoreCase) ?? false)));

    /// <summary>The entry for an embedded component's rule.</summary>
    public ProductMapping? FindComponent(string? componentRule)
        => componentRule is null ? null
         : _Entries.FirstOrDefault(e => string.Equals(e.ComponentRule, componentRule, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// <see cref="IProductResolver" /> that puts a mapped identity first and then the heuristic ones.
/// </summary>
public sealed class MappingResolver : IProductResolver
{
    private readonly ProductMappingTable _Table;
    private readonly HeuristicResolver _Heuristic = new();

    public MappingResolver(ProductMappingTable table)
    {
        _Table = table;
    }

    public IReadOnlyList<ProductIdentity> Resolve(SoftwareComponent component)
    {
        var identities = new List<ProductIdentity>();
        var mapped = component.ComponentRule is not null ? _Table.FindComponent(component.ComponentRule) : _Table.FindProgram(component);
        if (mapped is not null)
            identities.Add(new ProductIdentity(mapped.Vendor, mapped.Product, Certain: true, Source: "mapping"));

        identities.AddRange(_Heuristic.Resolve(component));
        return identities;
    }
}
