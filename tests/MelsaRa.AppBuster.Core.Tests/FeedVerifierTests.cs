/*
 * Checks FeedVerifier against a feed signed in two levels: a root key signs the key set, and a
 * listed key signs the manifest. SignedFeed builds a valid bundle and returns the root public key.
 * The tests then expect success, a tampered-manifest error, a wrong-root error and a rollback
 * error.
 */
using System.Security.Cryptography;
using MelsaRa.AppBuster.Feed;

namespace MelsaRa.AppBuster.Core.Tests;

public class FeedVerifierTests
{
    /// <summary>
    /// Captured once for the class, so every validity window in the signed feed is measured from
    /// the same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// The manifest names k1 as its key. Verify receives only the bundle, so no package exists to
    /// match the size 10 and the 64-character hash.
    /// </summary>
    private static (FeedBundle Bundle, byte[] RootKey) SignedFeed(ECDsa root, ECDsa signer)
    {
        var keys = new FeedKeySet
        {
            Serial = 1,
            Keys = [FeedSigningKey.Create("k1", signer.ExportSubjectPublicKeyInfo(), Now.AddDays(-1), Now.AddDays(30))],
        }.ToJsonBytes();
        var manifest = new FeedManifest
        {
            Schema = FeedPayload.CveV2,
            Version = "1.0.0.1",
            Built = Now.AddHours(-1),
            ValidUntil = Now.AddDays(7),
            KeyId = "k1",
            Full = new FeedPackage { Url = $"https://{FeedSource.DefaultAllowedDomain}/cve.db", Size = 10, Sha256 = new string('a', 64), Version = "1.0.0.1" },
        }.ToJsonBytes();
        var bundle = new FeedBundle
        {
            Keys = keys,
            KeysSignature = FeedSignature.Sign(keys, root),
            Manifest = manifest,
            ManifestSignature = FeedSignature.Sign(manifest, signer),
        };
        return (bundle, root.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// Each verifier gets the root public key and the CveV2 schema the manifest must declare.
    /// </summary>
    private static FeedVerifier Verifier(byte[] rootKey)
        => new(new FeedVerifierOptions { RootPublicKey = rootKey, Schema = FeedPayload.CveV2 });

    [Fact]
    public void SignedFeedVerifies_TamperedAndUnknownKeyFail()
    {
        using var root = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (bundle, rootKey) = SignedFeed(root, signer);

        var feed = Verifier(rootKey).Verify(bundle);
        Assert.Equal("1.0.0.1", feed.Manifest.Version);
        Assert.True(feed.IsNewer);

        // Flips the lowest bit of manifest byte 10 and leaves the key set untouched. The key set
        // still verifies, so the manifest signature is what fails.
        var tampered = bundle with { Manifest = bundle.Manifest.Select((b, i) => i == 10 ? (byte)(b ^ 1) : b).ToArray() };
        Assert.Equal(FeedVerificationError.ManifestSignatureInvalid,
            Assert.Throws<FeedVerificationException>(() => Verifier(rootKey).Verify(tampered)).Error);

        // A root key that did not sign the key set fails at the key set signature, before the
        // manifest is checked.
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal(FeedVerificationError.KeySetSignatureInvalid,
            Assert.Throws<FeedVerificationException>(() => Verifier(stranger.ExportSubjectPublicKeyInfo()).Verify(bundle)).Error);
    }

    [Fact]
    public void OlderDataVersionIsRollback()
    {
        using var root = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (bundle, rootKey) = SignedFeed(root, signer);

        var error = Assert.Throws<FeedVerificationException>(
            () => Verifier(rootKey).Verify(bundle, new FeedTrustState { DataVersion = new Version(1, 0, 0, 2) })).Error;
        Assert.Equal(FeedVerificationError.Rollback, error);
    }
}
