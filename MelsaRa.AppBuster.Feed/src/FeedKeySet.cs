/*
 * Models the root-signed key set and its signing keys, and moves them between records, JSON bytes
 * and signed pairs. Parse and ToJsonBytes both run Validate. A key set read from or written to
 * JSON therefore has a positive serial, at least one key, unique ids, ordered validity bounds and
 * importable public keys. ParseSigned checks the root signature over the raw bytes before any JSON
 * is read, and Sign runs that same check on its own output. FindValid picks a signing key by id
 * and by its validity window.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// The unsigned key set (<c>keys.json</c>).
/// </summary>
/// <remarks>
/// <para>
/// <c>keys.json</c> is signed by the root key; the signature over its bytes is <c>keys.sig</c>.
/// Hence two related, but different objects: <see cref="FeedKeySet" /> is the content,
/// <see cref="FeedSignedKeySet" /> is the pair in shippable form.
/// </para>
/// <para>
/// <c>serial</c> and the signing keys all belong to the same trust decision: whoever may
/// change one of them may ship anything. That is why they are part of the same signed document.
/// </para>
/// </remarks>
public sealed record FeedKeySet
{
	/// <summary>Serial number of the key set; 1 or higher.</summary>
	public required long Serial { get; init; }

	/// <summary>Point in time of the issue.</summary>
	public DateTimeOffset? Issued { get; init; }

	/// <summary>The signing keys that feed packages may be signed with.</summary>
	public required IReadOnlyList<FeedSigningKey> Keys { get; init; }

	/// <summary>
	/// Only reads and validates. The signature check lives in ParseSigned, which calls this
	/// afterwards.
	/// </summary>
	public static FeedKeySet Parse(ReadOnlySpan<byte> json)
	{
		var keySet = FeedJson.Read(json, FeedJsonContext.Default.FeedKeySet, "keys.json");
		keySet.Validate();
		return keySet;
	}

	/// <summary>
	/// Validates first, so an invalid key set is never serialized. The returned bytes are the exact
	/// bytes that Sign signs.
	/// </summary>
	public byte[] ToJsonBytes()
	{
		Validate();
		return JsonSerializer.SerializeToUtf8Bytes(this, FeedJsonContext.Default.FeedKeySet);
	}

	/// <summary>
	/// Signs this content with the root key.
	/// </summary>
	/// <remarks>
	/// The returned pair is verified once more before it is handed out: failing here instead of
	/// at the first install beats producing a shippable, but not installable key set.
	/// </remarks>
	public FeedSignedKeySet Sign(ECDsa rootKey)
	{
		ArgumentNullException.ThrowIfNull(rootKey);

		var json = ToJsonBytes();
		var signature = FeedSignature.Sign(json, rootKey);

		// The signature covers these exact bytes, so the pair keeps them as they are instead of
		// serializing the record again.
		var signed = new FeedSignedKeySet(json, signature);
		// Verify throws on a bad signature or unreadable content, so Sign never returns a pair
		// that fails the check. The parsed result itself is discarded.
		_ = signed.Verify(rootKey.ExportSubjectPublicKeyInfo()); // round-trip self-check

		return signed;
	}

	/// <summary>
	/// Reads a signed pair and only hands over the content if the signature holds.
	/// </summary>
	/// <exception cref="FeedVerificationException">
	/// <see cref="FeedVerificationError.KeySetSignatureInvalid" /> if the root key does not cover the bytes,
	/// <see cref="FeedVerificationError.Malformed" /> if the content cannot be read.
	/// </exception>
	public static FeedKeySet ParseSigned(ReadOnlySpan<byte> json, ReadOnlySpan<byte> signature, ReadOnlySpan<byte> rootPublicKey)
	{
		// The signature is checked over the raw bytes before any parsing. Unsigned or wrongly
		// signed input never reaches the JSON reader, and it is reported as KeySetSignatureInvalid
		// rather than Malformed.
		if (!FeedSignature.Verify(json, signature, rootPublicKey))
			throw new FeedVerificationException(FeedVerificationError.KeySetSignatureInvalid, "keys.sig is not a signature of the root key over keys.json.");

		return Parse(json);
	}

	/// <summary>The key with this id, if it exists and is valid at this time.</summary>
	public FeedSigningKey? FindValid(string keyId, DateTimeOffset now) => Keys.FirstOrDefault(k => string.Equals(k.Id, keyId, StringComparison.Ordinal) && k.IsValidAt(now));

	private void Validate()
	{
		if (Serial < 1)
			throw FeedJson.Malformed("keys.json: serial must be 1 or higher.");

		// Keys can still be null when the JSON gives an explicit null. An empty list is rejected
		// too, because FindValid would then never find a key.
		if (Keys is null || Keys.Count is 0)
			throw FeedJson.Malformed("keys.json: no keys.");

		// Ordinal, matching FindValid, so "K1" and "k1" count as two different ids. Because ids
		// are unique, the id lookup in FindValid has at most one candidate in a validated set.
		var ids = new HashSet<string>(StringComparer.Ordinal);
		foreach (var key in Keys)
		{
			if (key is null)
				throw FeedJson.Malformed("keys.json: empty key entry.");

			// Runs before the duplicate check, so a blank id fails as a missing id before it could
			// be added to the set.
			key.Validate();

			if (!ids.Add(key.Id))
				throw FeedJson.Malformed($"keys.json: key id '{key.Id}' appears twice.");
		}
	}
}

/// <summary>
/// One signing key from the key set.
/// </summary>
public sealed record FeedSigningKey
{
	/// <summary>Appears in <c>manifest.json</c> as <c>keyId</c>.</summary>
	public required string Id { get; init; }

	/// <summary>The public ECDSA key, base64 of the SubjectPublicKeyInfo.</summary>
	public required string PublicKey { get; init; }

	/// <summary>From when the key may be used.</summary>
	public required DateTimeOffset NotBefore { get; init; }

	/// <summary>Until when the key may be used.</summary>
	public required DateTimeOffset NotAfter { get; init; }

	/// <summary>
	/// Both ends are inclusive, and DateTimeOffset compares instants regardless of offset. A key
	/// with NotBefore T and NotAfter T plus 30 days is valid at exactly T and at exactly T plus 30
	/// days, and invalid one tick later.
	/// </summary>
	public bool IsValidAt(DateTimeOffset now) => NotBefore <= now && now <= NotAfter;

	/// <summary>The decoded key bytes; throws <see cref="FormatException" /> if the base64 string is broken.</summary>
	public byte[] GetPublicKeyBytes() => Convert.FromBase64String(PublicKey);

	/// <summary>
	/// Only encodes the key as base64. No checks run here; they run when the owning key set is
	/// serialized or parsed.
	/// </summary>
	public static FeedSigningKey Create(string id, ReadOnlySpan<byte> subjectPublicKeyInfo, DateTimeOffset notBefore, DateTimeOffset notAfter) => new() {
		Id = id,
		PublicKey = Convert.ToBase64String(subjectPublicKeyInfo),
		NotBefore = notBefore,
		NotAfter = notAfter,
	};

	internal void Validate()
	{
		if (string.IsNullOrWhiteSpace(Id))
			throw FeedJson.Malformed("keys.json: key without id.");

		// Equal bounds are rejected as well, so every key has a window of positive length.
		if (NotAfter <= NotBefore)
			throw FeedJson.Malformed($"keys.json: key '{Id}' ends before it starts.");

		try
		{
			// The key is imported only to prove that it can be imported, then disposed at once.
			// Nothing from the import is kept.
			using (FeedSignature.ImportPublicKey(GetPublicKeyBytes()))
			{
			}
		}
		catch (Exception ex) when (ex is FormatException or CryptographicException)
		{
			// Broken base64 (FormatException) and a failed import (CryptographicException) both
			// become Malformed. Other exception types pass through unchanged.
			throw new FeedVerificationException(FeedVerificationError.Malformed, $"keys.json: key '{Id}' is not a P-256 public key.", ex);
		}
	}
}

/// <summary>
/// The shippable pair: the bytes of <c>keys.json</c> and <c>keys.sig</c>, the root key's
/// signature over them.
/// </summary>
public sealed record FeedSignedKeySet(byte[] Json, byte[] Signature)
{
	/// <summary>Reads the content only if <see cref="Signature" /> is a root-key signature over <see cref="Json" />.</summary>
	public FeedKeySet Verify(ReadOnlySpan<byte> rootPublicKey) => FeedKeySet.ParseSigned(Json, Signature, rootPublicKey);
}
