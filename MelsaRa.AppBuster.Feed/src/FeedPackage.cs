/*
 * Describes one downloadable list from the manifest: a required absolute URL, positive size and
 * SHA-256 of the downloaded bytes, plus optional version tags, unpacked size and unpacked hash.
 * Validate checks the fields in order and throws at the first failure, naming the entry through
 * what so the message shows which package was wrong.
 */
using System;
using System.Text.Json;

namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// Eine ladbare Liste (Updatepaket oder Kandidat).
/// </summary>
public sealed record FeedPackage
{
   public required string Url { get; init; }

   /// <summary>
   /// Größe in Bytes. Ohne sie ist das Limit beim Laden sinnlos: Der Rumpf
   /// könnte jede beliebige Länge melden. Der Client bricht ab, sobald er das
   /// angekündigte Maß überschreitet, und prüft nach dem Laden die wirkliche
   /// Länge dagegen.
   /// </summary>
   public required long Size { get; init; }

   /// <summary>
   /// SHA-256 der Datei so, wie sie geladen wird (gepackt).
   /// </summary>
   public required string Sha256 { get; init; }

   /// <summary>
   /// Die Version, zu der die Liste gehört (Updatepaket).
   /// </summary>
   public string Version { get; init; }

   /// <summary>
   /// Die Version, für die die Liste gilt (Kandidat).
   /// </summary>
   public string From { get; init; }

   /// <summary>
   /// Größe in Bytes nach dem Auspacken. Sie ergänzt das gepackte Maß, das
   /// die Leitung begrenzt.
   /// </summary>
   public long? UnpackedSize { get; init; }

   /// <summary>
   /// SHA-256 nach dem Auspacken.
   /// </summary>
   public string Sha256Unpacked { get; init; }

   internal void Validate(string what)
   {
      // Only absolute parsing is checked here. The HTTPS and host rules are applied to each
      // package URL later, by FeedSource.IsAllowed inside FeedVerifier.
      if (string.IsNullOrWhiteSpace(Url) || !Uri.TryCreate(Url, UriKind.Absolute, out _))
         throw FeedJson.Malformed($"manifest.json: {what} has no absolute url.");

      if (Size <= 0)
         throw FeedJson.Malformed($"manifest.json: {what} has no size.");

      if (!FeedHash.IsSha256Hex(Sha256))
         throw FeedJson.Malformed($"manifest.json: {what} has no SHA-256.");

      // A null UnpackedSize passes. Only a value that is present and is zero or less, such as 0 or
      // -1, is refused.
      if (UnpackedSize is { } unpacked && unpacked <= 0)
         throw FeedJson.Malformed($"manifest.json: {what} has an invalid unpackedSize.");

      // A null Sha256Unpacked is allowed. A present one must pass the same hex test as Sha256.
      if (Sha256Unpacked != null && !FeedHash.IsSha256Hex(Sha256Unpacked))
         throw FeedJson.Malformed($"manifest.json: {what} has an invalid sha256Unpacked.");
   }
}
