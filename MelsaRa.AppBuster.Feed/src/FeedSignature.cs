/*
 * Verifies and creates ECDSA P-256 signatures over SHA-256 in the 64-byte r∥s form, and reads
 * public keys as SubjectPublicKeyInfo. Verify reports every failure as false: a wrong signature
 * length, a key that ImportPublicKey rejects, or a signature that does not match. ImportPublicKey
 * accepts only DER with no trailing bytes on a named P-256 curve. ParsePublicKey first turns PEM
 * or Base64 text into those bytes and then runs them through the same import as a check.
 */
using System;
using System.Security.Cryptography;

namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// Prüft die Signaturen des Feeds: ECDSA auf der Kurve P-256 mit SHA-256.
/// </summary>
/// <remarks>
/// Das Format ist die 64 Bytes lange Reihenfolge r ∥ s («IEEE P1363»,
/// «raw»). Es ist das der WebCrypto-API und lässt sich ohne DER-Einzelheiten
/// transportieren; die Shell muss also keine ASN.1-Logik nachbauen.
/// </remarks>
public static class FeedSignature
{
   /// <summary>
   /// Die Länge einer Signatur im erwarteten Format.
   /// </summary>
   public const int SignatureLength = 64;

   // Die Kennung der Kurve P-256 (NIST P-256, secp256r1) in ASN.1.
   private const string P256Oid = "1.2.840.10045.3.1.7";

   /// <summary>
   /// Prüft eine Signatur über Daten mit einem öffentlichen Schlüssel
   /// (SubjectPublicKeyInfo).
   /// </summary>
   /// <param name="data">Die signierten Daten.</param>
   /// <param name="signature">Die Signatur, 64 Bytes, r ∥ s.</param>
   /// <param name="subjectPublicKeyInfo">Der öffentliche Schlüssel in der
   /// SubjectPublicKeyInfo-Form.</param>
   /// <returns>
   /// <see langword="true"/>, wenn die Signatur gültig ist; sonst
   /// <see langword="false"/> – sie fällt nie aus. Für die Funktion ist jede
   /// Art von Ungültigkeit dasselbe: keine Gültigkeit. Welche es war, muss
   /// niemand an einem Funktionsergebnis ablesen.
   /// </returns>
   public static bool Verify(
      ReadOnlySpan<byte> data,
      ReadOnlySpan<byte> signature,
      ReadOnlySpan<byte> subjectPublicKeyInfo)
   {
      // Each of r and s takes 32 bytes, so any length other than 64 returns false before a key
      // object is created.
      if (signature.Length != SignatureLength)
         return false;

      ECDsa key;
      try
      {
         key = ImportPublicKey(subjectPublicKeyInfo);
      }
      catch (CryptographicException)
      {
         // ImportPublicKey reports malformed DER, trailing bytes and a wrong curve all as
         // CryptographicException, so each of these cases ends here as false.
         return false;
      }

      // The imported key is used for a single check and then disposed. Every call imports the key
      // again.
      using (key)
      {
         return key.VerifyData(
            data,
            signature,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
      }
   }

   /// <summary>
   /// Liest einen öffentlichen Schlüssel aus der SubjectPublicKeyInfo-Form.
   /// </summary>
   /// <remarks>
   /// Der Aufrufer entsorgt das Ergebnis. Schlüssel auf einer anderen Kurve
   /// werden abgewiesen: Ein Feed mit einem fremden Schlüssel ist ein Fehler
   ///, keine Möglichkeit.
   /// </remarks>
   public static ECDsa ImportPublicKey(ReadOnlySpan<byte> subjectPublicKeyInfo)
   {
      var key = ECDsa.Create();
      try
      {
         key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var consumed);

         // consumed is the length of the DER structure that was actually read. Bytes left over
         // after it are refused rather than ignored.
         if (consumed != subjectPublicKeyInfo.Length)
            throw new CryptographicException("Trailing bytes after the public key.");

         if (!IsP256(key))
            throw new CryptographicException("The key is not an ECDSA P-256 key.");

         return key;
      }
      catch
      {
         // The key is disposed on every failure path, so the caller owns a key only when one is
         // returned.
         key.Dispose();
         throw;
      }
   }

   /// <summary>
   /// Liest einen öffentlichen Schlüssel aus Text: PEM oder Base64 der
   /// SubjectPublicKeyInfo-Form.
   /// </summary>
   /// <returns>Die reinen SubjectPublicKeyInfo-Bytes; eine ungültig formierte
   /// /abgelehnte Eingabe wirft.</returns>
   public static byte[] ParsePublicKey(string text)
   {
      ArgumentNullException.ThrowIfNull(text);

      byte[] bytes;
      try
      {
         // Text with a PEM header is imported and then exported again, so both branches produce
         // plain SubjectPublicKeyInfo bytes.
         if (text.Contains("-----BEGIN", StringComparison.Ordinal))
         {
            using var pem = ECDsa.Create();
            pem.ImportFromPem(text);
            bytes = pem.ExportSubjectPublicKeyInfo();
         }
         else
         {
            bytes = Convert.FromBase64String(text.Trim());
         }
      }
      catch (Exception ex) when (ex is FormatException or ArgumentException)
      {
         // Bad Base64 (FormatException) and unusable PEM (ArgumentException) are both turned into
         // CryptographicException, so callers handle a single failure type.
         throw new CryptographicException("Not a public key in PEM or Base64.", ex);
      }

      // This import only enforces the trailing-byte and curve rules. The key is then disposed and
      // the raw bytes are returned.
      using var checkKey = ImportPublicKey(bytes);
      return bytes;
   }

   /// <summary>
   /// Signiert Daten mit einem privaten ECDSA-P256-Schlüssel. Die
   /// complementierige Seite zu <see cref="Verify"/>: Die App prüft nur, aber
   /// jemand muss signieren (die Build-Tools); ohne diese Seite könnte die
   /// Prüfung gegen kein gesignertes Paket laufen.
   /// </summary>
   public static byte[] Sign(ReadOnlySpan<byte> data, ECDsa privateKey)
   {
      ArgumentNullException.ThrowIfNull(privateKey);
      if (!IsP256(privateKey))
         throw new CryptographicException("The key is not an ECDSA P-256 key.");

      return privateKey.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
   }

   /// <summary>
   /// Der SHA-256-Hashwert des übergebenen Daten-Spans.
   /// </summary>
   public static byte[] Digest(ReadOnlySpan<byte> data)
      => SHA256.HashData(data);

   private static bool IsP256(ECDsa key)
   {
      // KeySize 256 is a quick first filter. A 256-bit key on another curve still fails the name
      // test below.
      if (key.KeySize != 256)
         return false;

      var curve = key.ExportParameters(includePrivateParameters: false).Curve;

      // The curve must be named, so keys given with explicit curve parameters are refused even
      // when those parameters describe P-256.
      return
         curve.IsNamed
         && (
            curve.Oid.Value == P256Oid
            // Die .NET-Namen, falls die Kennung leer geblieben ist.
            || curve.Oid.FriendlyName is "nistP256" or "ECDSA_P256" or "secp256r1" or "prime256v1");
   }
}
