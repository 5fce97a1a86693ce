using System;

namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// Einstellungen der Prüfung.
/// </summary>
public sealed record FeedVerifierOptions
{
   /// <summary>
   /// Der eingebettete Basisschlüssel (SubjectPublicKeyInfo, DER). An ihm
   /// hängt alles, was der Client akzeptiert.
   /// </summary>
   public required ReadOnlyMemory<byte> RootPublicKey { get; init; }

   /// <summary>
   /// Das einzige Format, das dieser Client liest. Eine Liste mit einer
   /// anderen Zahl bleibt ungelesen: Ein älteres Programm verwechselt sonst
   /// die Bedeutung der Felder.
   /// </summary>
   public required int Schema { get; init; }

   /// <summary>
   /// Die vorgesehene Herkunft. Der Vorgabewert ist
   /// <see cref="FeedSource.DefaultAllowedDomain"/>.
   /// </summary>
   public string AllowedDomain { get; init; } = FeedSource.DefaultAllowedDomain;

   /// <summary>
   /// Die Uhr, mit der Gültigkeitsgrenzen gemessen werden. Tests setzen sie
   /// fest; ohne sie wäre die Ablaufprüfung nur an einem bestimmten Tag
   /// reproduzierbar.
   /// </summary>
   public TimeProvider Clock { get; init; } = TimeProvider.System;
}
