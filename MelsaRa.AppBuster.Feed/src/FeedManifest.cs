/*
 * Models the signed manifest of one feed folder: a full package, delta packages keyed by a from
 * version, and counts and sources per domain. Parse and ToJsonBytes both run Validate. Validate
 * demands four-part versions for the manifest, the full package and every delta's from, plus
 * ValidUntil after Built and a key id. A client then looks for the delta whose from equals its
 * local version, and otherwise falls back to Full.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// The signed <c>manifest.json</c> at the top of every feed folder.
/// </summary>
public sealed record FeedManifest
{
	/// <summary>Schema number; 1 or higher.</summary>
	public required int Schema { get; init; }

	/// <summary>The version this folder will be once everything is installed. Four parts ("1.0.0.17"), compared with System.Version.</summary>
	public required string Version { get; init; }

	/// <summary>When the folder was built.</summary>
	public required DateTimeOffset Built { get; init; }

	/// <summary>When the manifest expires; must be after <see cref="Built" />.</summary>
	public required DateTimeOffset ValidUntil { get; init; }

	/// <summary>Which key signed the manifest; looked up in the root-key-signed key set.</summary>
	public required string KeyId { get; init; }

	/// <summary>The full package, always present.</summary>
	public required FeedPackage Full { get; init; }

	/// <summary>Delta packages - zero or more, each from a <see cref="FeedPackage.From">from</see> version.</summary>
	public IReadOnlyList<FeedPackage> Deltas { get; init; } = [];

	/// <summary>File count per domain.</summary>
	public IReadOnlyDictionary<string, long> Counts { get; init; } = new Dictionary<string, long>();

	/// <summary>Per domain the source.</summary>
	public IReadOnlyDictionary<string, string> Sources { get; init; } = new Dictionary<string, string>();

	/// <summary>
	/// Parsed anew on each access. JsonIgnore keeps it out of the JSON, so only the Version string
	/// is written.
	/// </summary>
	[JsonIgnore]
	public Version ParsedVersion => System.Version.Parse(Version);

	/// <summary>All packages the client may download, full first.</summary>
	[JsonIgnore]
	public IEnumerable<FeedPackage> Packages => Deltas.Prepend(Full);

	/// <summary>
	/// Reads and validates only. No signature or key lookup happens here.
	/// </summary>
	public static FeedManifest Parse(ReadOnlySpan<byte> json)
	{
		var manifest = FeedJson.Read(json, FeedJsonContext.Default.FeedManifest, "manifest.json");
		manifest.Validate();
		return manifest;
	}

	public byte[] ToJsonBytes()
	{
		Validate();
		return JsonSerializer.SerializeToUtf8Bytes(this, FeedJsonContext.Default.FeedManifest);
	}

	/// <summary>The delta that leads straight to this manifest from <paramref name="localVersion" />; otherwise null (the full package is the fallback).</summary>
	public FeedPackage? FindDelta(Version localVersion) => Deltas.FirstOrDefault(d => d.From is not null && System.Version.TryParse(d.From, out var from) && from == localVersion);

	private void Validate()
	{
		if (Schema < 1)
			throw FeedJson.Malformed("manifest.json: schema must be 1 or higher.");

		if (!TryParseVersion(Version, out _))
			throw FeedJson.Malformed($"manifest.json: version '{Version}' is not a four-part version.");

		// Equal times are rejected too, so the manifest's window always has positive length.
		if (ValidUntil <= Built)
			throw FeedJson.Malformed("manifest.json: validUntil is not after built.");

		if (string.IsNullOrWhiteSpace(KeyId))
			throw FeedJson.Malformed("manifest.json: keyId is missing.");

		if (Full is null)
			throw FeedJson.Malformed("manifest.json: full is missing.");

		Full.Validate("full");

		// Full needs its own four-part version in addition to whatever FeedPackage.Validate
		// checks. For deltas, the from version is demanded instead.
		if (!TryParseVersion(Full.Version, out _))
			throw FeedJson.Malformed("manifest.json: full has no four-part version.");

		// Deltas, Counts and Sources have defaults, but an explicit null in the JSON replaces
		// them, so they are checked after parsing.
		if (Deltas is null || Counts is null || Sources is null)
			throw FeedJson.Malformed("manifest.json: deltas, counts and sources must not be null.");

		for (var i = 0; i < Deltas.Count; i++)
		{
			// A null element of the deltas array is reported by its index, for example "delta 2 is
			// empty".
			var delta = Deltas[i] ?? throw FeedJson.Malformed($"manifest.json: delta {i} is empty.");
			delta.Validate($"delta {i}");

			if (!TryParseVersion(delta.From, out _))
				throw FeedJson.Malformed($"manifest.json: delta {i} has no four-part 'from' version.");
		}
	}

	// Version's own parser also accepts two- and three-part versions ("1.2") - those do not
	// belong in a manifest, otherwise "is this manifest newer?" would quietly answer "yes".
	internal static bool TryParseVersion(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Version? version)
	{
		// The out value must be assigned even when blank text skips TryParse, so it starts as
		// null.
		version = null;
		return !string.IsNullOrWhiteSpace(text) && System.Version.TryParse(text, out version) && version.Revision >= 0;
	}
}
