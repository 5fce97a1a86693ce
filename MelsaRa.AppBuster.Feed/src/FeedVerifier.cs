/*
 * Checks a feed bundle in a fixed order. The key set is parsed under the root key and its serial
 * compared with the stored state. Keys valid at the current time are tried against the manifest
 * signature, and only then is the manifest parsed and its key id, schema, version, expiry and
 * package URLs checked. Any failed step throws FeedVerificationException with the matching error,
 * and success returns a VerifiedFeed. The passed state is only read.
 */
using System;
using System.Linq;

namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// Die Prüfkette eines Feeds: erst die Wurzel, dann der Schlüsselsatz, dann
/// der Signaturschlüssel, dann die Liste und endlich ihre Teile.
/// </summary>
/// <remarks>
/// Diese Reihenfolge ist Vertrag. Sie bedeutet:
///
/// 1. Der Schlüsselsatz muss von der eingebetteten Wurzel signiert sein;
/// 2. seine Serie darf nicht kleiner sein als die, die man kennt;
/// 3. der Signaturschlüssel muss zur Prüfzeit gültig sein;
/// 4. die Liste muss von ihm signiert sein;
/// 5. Format, Rollback, Ablauf und Herkunft.
/// </remarks>
public sealed class FeedVerifier
{
   private readonly FeedVerifierOptions _Options;

   public FeedVerifier(FeedVerifierOptions options)
   {
      ArgumentNullException.ThrowIfNull(options);

      // An empty root key is refused here, so every later Verify call has a key to check the key
      // set against.
      if (options.RootPublicKey.IsEmpty)
         throw new ArgumentException("The root public key is missing.", nameof(options));

      _Options = options;
   }

   /// <summary>
   /// Prüft einen geladenen Feed. Der Aufrufer liefert den zuletzt
   /// gespeicherten Zustand; ohne ihn ist die Prüfung schwächer, weil ein
   /// Rollback und ein Rückfall der Schlüsselserie unbeachtbar blieben.
   /// </summary>
   public VerifiedFeed Verify(ReadOnlySpan<byte> bundleJson, FeedTrustState state = null)
      => Verify(FeedBundle.Parse(bundleJson), state);

   /// <summary>
   /// Prüft einen bereits eingelesenen Feed.
   /// </summary>
   public VerifiedFeed Verify(FeedBundle bundle, FeedTrustState state = null)
   {
      ArgumentNullException.ThrowIfNull(bundle);

      // Without stored state the serial is 0 and DataVersion is null. Any serial of 0 or more then
      // passes, and the rollback check is skipped.
      state ??= new FeedTrustState();
      // The time is read once, so key validity and manifest expiry are judged at the same instant.
      var now = _Options.Clock.GetUtcNow();

      var keySet = FeedKeySet.ParseSigned(bundle.Keys, bundle.KeysSignature, _Options.RootPublicKey.Span);

      // Equal serials pass. With a stored serial of 5, sets with serial 5 or 6 are accepted, and
      // serial 4 throws KeySetRevoked.
      if (keySet.Serial < state.KeySetSerial)
      {
         throw new FeedVerificationException(
            FeedVerificationError.KeySetRevoked,
            $"Key set {keySet.Serial} is older than the one seen before ({state.KeySetSerial}).");
      }

      // Ob ein Schlüssel gültig ist, entscheidet die Zeit, nicht die Signatur:
      // Alter Satz und neuer Satz signieren beide gleich gut.
      var candidates = keySet.Keys.Where(k => k.IsValidAt(now)).ToList();

      if (candidates.Count == 0)
         throw new FeedVerificationException(FeedVerificationError.NoValidSigningKey, $"No key of key set {keySet.Serial} is valid at {now:u}.");

      // Keys are tried in key-set order and the first one that verifies is used. Verify returns
      // false instead of throwing, so a non-matching key simply moves the search to the next one.
      var signed = candidates.FirstOrDefault(
         k => FeedSignature.Verify(bundle.Manifest, bundle.ManifestSignature, k.GetPublicKeyBytes()));

      if (signed == null)
      {
         throw new FeedVerificationException(
            FeedVerificationError.ManifestSignatureInvalid,
            "manifest.sig is not a signature of a currently valid key over manifest.json.");
      }

      // The manifest is parsed only after its signature has been checked, so bytes that are not
      // signed never reach the parser.
      var manifest = FeedManifest.Parse(bundle.Manifest);

      // Der in der Liste genannte Schlüssel muss der sein, der sie signiert hat.
      if (!string.Equals(manifest.KeyId, signed.Id, StringComparison.Ordinal))
      {
         throw new FeedVerificationException(
            FeedVerificationError.ManifestSignatureInvalid,
            $"The manifest names key '{manifest.KeyId}' but is signed by '{signed.Id}'.");
      }

      if (manifest.Schema != _Options.Schema)
      {
         throw new FeedVerificationException(
            FeedVerificationError.SchemaMismatch,
            $"The manifest is for schema {manifest.Schema}, this program reads {_Options.Schema}.");
      }

      var version = manifest.ParsedVersion;

      // A version equal to the stored one passes and yields IsNewer false. Only a lower version is
      // rejected, for example 2.0 when 2.1 is stored.
      if (state.DataVersion != null && version < state.DataVersion)
      {
         throw new FeedVerificationException(
            FeedVerificationError.Rollback,
            $"The manifest has version {version}, the local data is {state.DataVersion}.");
      }

      // A ValidUntil exactly equal to now already counts as expired.
      if (manifest.ValidUntil <= now)
      {
         throw new FeedVerificationException(
            FeedVerificationError.Expired,
            $"The manifest was valid until {manifest.ValidUntil:u}.");
      }

      // The first disallowed URL throws, so a list that is only partly approved is rejected as a
      // whole.
      foreach (var package in manifest.Packages)
      {
         if (!FeedSource.IsAllowed(package.Url, _Options.AllowedDomain))
         {
            throw new FeedVerificationException(
               FeedVerificationError.UntrustedLink,
               $"{package.Url} is not an HTTPS address on {_Options.AllowedDomain}.");
         }
      }

      // IsNewer is true when no version is stored or when the manifest version is strictly higher.
      return new VerifiedFeed()
      {
         KeySet = keySet,
         SigningKey = signed,
         Manifest = manifest,
         IsNewer = state.DataVersion == null || version > state.DataVersion
      };
   }
}
