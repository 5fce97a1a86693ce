using System;

namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// Der zuletzt bestätigte Prüfzustand. Die Shell speichert ihn auf dem Gerät
/// und übergibt ihn beim nächsten Prüfen.
/// </summary>
public sealed record FeedTrustState
{
   /// <summary>
   /// Die Serie des zuletzt bestätigten Schlüsselsatzes. Ein ungültig
   /// signierter Satz rührt nichts an.
   /// </summary>
   public long KeySetSerial { get; init; }

   /// <summary>
   /// Die höchste bisher gesehene Version der Daten.
   /// </summary>
   public Version DataVersion { get; init; }
}
