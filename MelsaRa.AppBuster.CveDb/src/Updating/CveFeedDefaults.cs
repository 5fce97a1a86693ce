/*
 * Holds the compiled-in feed settings the application uses by default, the options record that any
 * feed is described with, and the record an update reports back. Production combines the manifest
 * address constant and the base64-decoded pinned key into one CveFeedOptions. AllowedDomain, Clock
 * and HttpHandler keep the defaults declared on the record, so the production feed runs against
 * the system clock and real HTTP, and its manifest and packages must sit on the default domain.
 */
using System.Net.Http;

namespace MelsaRa.AppBuster.CveDb.Updating;

/// <summary>
/// The feed the application itself gets its database from - and the root key every feed version has to be wired to,
/// compiled in so no other build can point an application at another feed (fuller explanation in
/// <see cref="CveFeedOptions.RootPublicKey"/>). Another feed is set up with an explicit
/// <see cref="CveFeedOptions"/>.
/// </summary>
public static class CveFeedDefaults
{
    /// <summary>The feed every application update reads - its manifest address, seen from outside.</summary>
    public const string ManifestUrl = "https://sec-feed-api.vendor.example/v1/00000000-0000-0000-0000-000000000000/schema-1";

    /// <summary>
    /// The root public key of the feed (base64, X.509 subjectPublicKeyInfo, NIST P-256) pinned for the feed above.
    /// Rotating it is an application release.
    /// </summary>
    public const string RootPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEoHlckeii24Z5Tsm+eMBr3zpMOdzogjLM+BMmJB+MAhR4dQghqRXAFMRcn6ZekTojPfGerFRvtkH+KrLzRKPO0Q==";

    /// <summary>
    /// The instance is created when the class is first used, so the base64 key is decoded once and
    /// every read returns the same instance. Because CveFeedOptions is a record with init-only
    /// properties, a caller who needs, say, a fixed clock can copy it with a with expression
    /// instead of changing it.
    /// </summary>
    public static CveFeedOptions Production { get; } = new CveFeedOptions
    {
        ManifestUrl = new Uri(ManifestUrl),
        RootPublicKey = Convert.FromBase64String(RootPublicKey),
    };
}

/// <summary>Where the CVE database is downloaded from, and the key its signatures are checked with.</summary>
public sealed record CveFeedOptions
{
    /// <summary>The feed’s manifest URL (its address as anyone outside sees it).</summary>
    public required Uri ManifestUrl { get; init; }

    /// <summary>
    /// The feed’s root public key (X.509 subjectPublicKeyInfo, NIST P-256) that no other build
    /// trusts a different value is pinned here. So a build pointed at another feed is impossible.
    /// </summary>
    public required ReadOnlyMemory<byte> RootPublicKey { get; init; }

    /// <summary>The domain the manifest and the packages have to be on.</summary>
    public string AllowedDomain { get; init; } = "vendor.example";

    /// <summary>The clock for the ValidUntil check.</summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>Only for the tests: a fake HTTP client instead of the feed.</summary>
    public HttpMessageHandler? HttpHandler { get; init; }
}

/// <summary>The outcome of an UpdateAsync call.</summary>
public sealed record CveFeedUpdateResult
{
    /// <summary><c>null</c> if there is no database at all and downloading one failed.</summary>
    public required CveDatabaseInfo? Info { get; init; }

    /// <summary>
    /// <c>false</c> if the local database was already the newest one.
    /// </summary>
    public required bool Updated { get; init; }

    public string? Version { get; init; }

    /// <summary>For the caller’s own scheduling.</summary>
    public DateTimeOffset? ValidUntil { get; init; }

    /// <summary><c>true</c> if the updated database came from a delta file, not a full download.</summary>
    public bool FromDelta { get; init; }

    /// <summary>Why a delta had to be thrown away - the update still succeeded with a full download.</summary>
    public string? DeltaError { get; init; }
}
