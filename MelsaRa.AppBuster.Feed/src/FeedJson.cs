/*
 * Turns feed JSON bytes into records through source-generated type info, and reports a JSON
 * literal null or any JsonException as a single FeedVerificationException with
 * FeedVerificationError.Malformed.
 */
using System.Text.Json;

namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// Deserializes the signed feed documents.
/// </summary>
/// <remarks>
/// The value types are source-generated (<see cref="FeedJsonContext" />), so the names of the
/// JSON members in the feed are fixed in code and survive trimming.
/// </remarks>
internal static class FeedJson
{
	public static T Read<T>(ReadOnlySpan<byte> json, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, string what) where T : class
	{
		try
		{
			// Deserialize yields null for the JSON literal null. That throw is not a
			// JsonException, so it leaves the try block unchanged, while parser errors below keep
			// their message and inner exception.
			return JsonSerializer.Deserialize<T>(json, type)
				?? throw new FeedVerificationException(FeedVerificationError.Malformed, $"{what} is empty.");
		}
		catch (JsonException ex)
		{
			throw new FeedVerificationException(FeedVerificationError.Malformed, $"{what} is not valid: {ex.Message}", ex);
		}
	}

	public static FeedVerificationException Malformed(string message) => new(FeedVerificationError.Malformed, message);
}
