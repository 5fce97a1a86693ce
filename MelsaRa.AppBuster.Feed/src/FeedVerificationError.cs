/*
 * Lists the reasons that FeedVerificationException reports for rejecting loaded content.
 */
namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// Warum die Prüfung einen geladenen Inhalt abgewiesen hat.
/// </summary>
public enum FeedVerificationError
{
   Malformed,
   TooLarge,

   /// <summary>
   /// Der Schlüsselsatz ist nicht von der eingebetteten Wurzel signiert.
   /// </summary>
   KeySetSignatureInvalid,

   /// <summary>
   /// Die Serie des Schlüsselsatzes ist kleiner als die, die man kennt:
   /// jemand versucht einen Freigabe rückgängig zu machen.
   /// </summary>
   KeySetRevoked,

   /// <summary>
   /// In der Schlüsselserie gibt es keinen Schlüssel, der zur Prüfzeit
   /// gültig ist.
   /// </summary>
   NoValidSigningKey,

   /// <summary>
   /// Die Liste ist von keinem der gültigen Schlüssel signiert.
   /// </summary>
   ManifestSignatureInvalid,

   /// <summary>
   /// FeedVerifier uses this when the manifest schema differs from the Schema in its options.
   /// </summary>
   SchemaMismatch,

   /// <summary>
   /// Die Version der Daten ist kleiner als die bisher gesehene.
   /// </summary>
   Rollback,

   /// <summary>
   /// FeedVerifier uses this when ValidUntil is at or before the clock time read at the start of
   /// Verify.
   /// </summary>
   Expired,

   /// <summary>
   /// Ein Link zeigt nicht per HTTPS auf die vorgesehene Herkunft.
   /// </summary>
   UntrustedLink,

   SizeMismatch,
   HashMismatch
}
