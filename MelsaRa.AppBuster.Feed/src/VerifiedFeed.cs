/*
 * Holds the outcome of a successful check. NextState builds the state to store next: the serial is
 * the larger of the stored and verified values, so it never goes down, and DataVersion is copied
 * from previous unchanged.
 */
using System;

namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// Das Ergebnis einer Prüfung. Die Shell übernimmt daraus den neuen Zustand
/// und lädt die Daten nur über die gezeigten Adressen.
/// </summary>
public sealed record VerifiedFeed
{
   /// <summary>
   /// NextState reads the serial from here. For example, a stored 7 and a verified 9 give 9, and a
   /// null previous counts as 0.
   /// </summary>
   public required FeedKeySet KeySet { get; init; }

   /// <summary>
   /// Der Schlüssel, der die Liste signiert hat.
   /// </summary>
   public required FeedSigningKey SigningKey { get; init; }

   public required FeedManifest Manifest { get; init; }

   /// <summary>
   /// <see langword="true"/>, wenn die Version der Daten größer ist als die
   /// bisher gesehene.
   /// </summary>
   public required bool IsNewer { get; init; }

   /// <summary>
   /// Der Zustand nach einer erfolgreichen Prüfung. Die gesehene Version wird
   /// nicht hier übernommen, sondern erst von der einlesenden Stelle.
   /// </summary>
   public FeedTrustState NextState(FeedTrustState previous)
      => new()
      {
         KeySetSerial = Math.Max(previous?.KeySetSerial ?? 0, KeySet.Serial),
         DataVersion = previous?.DataVersion
      };
}
