/*
 * The four files of a feed as one document: keys.json with its root signature keys.sig, and
 * manifest.json with its signature manifest.sig. The bytes are kept as they were signed; in the
 * bundle JSON they are Base64 text.
 */
using System.Text.Json.Serialization;

namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// A loaded feed, as FeedVerifier checks it.
/// </summary>
public sealed record FeedBundle
{
	public required byte[] Keys { get; init; }

	public required byte[] KeysSignature { get; init; }

	public required byte[] Manifest { get; init; }

	public required byte[] ManifestSignature { get; init; }

	/// <summary>Reads a bundle; a missing part is <see cref="FeedVerificationError.Malformed" />.</summary>
	public static FeedBundle Parse(ReadOnlySpan<byte> json)
	{
		var bundle = FeedJson.Read(json, FeedJsonContext.Default.FeedBundle, "bundle.json");
		if (bundle.Keys is null || bundle.KeysSignature is null || bundle.Manifest is null || bundle.ManifestSignature is null)
			throw FeedJson.Malformed("bundle.json: a part is missing.");
		return bundle;
	}
}

/// <summary>
/// Source-generated JSON type info of the feed documents; member names are camelCase.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(FeedBundle))]
[JsonSerializable(typeof(FeedKeySet))]
[JsonSerializable(typeof(FeedManifest))]
internal sealed partial class FeedJsonContext : JsonSerializerContext
{
}

/// <summary>
/// Checks of SHA-256 values as the manifest writes them.
/// </summary>
internal static class FeedHash
{
	/// <summary>64 hexadecimal digits.</summary>
	public static bool IsSha256Hex(string value)
		=> value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
