/*
 * Fetches a feed folder over HTTP and hands it to FeedVerifier: manifest.json (with the ETag of the
 * last run, so an unchanged feed answers 304), manifest.sig, keys.json and keys.sig, all next to the
 * manifest address. DownloadAsync loads one package of a verified manifest into a file, stops as
 * soon as more bytes arrive than the manifest announced, and checks length and SHA-256 before the
 * file is left in place; a failed download leaves no file.
 */
using System.Net;
using System.Security.Cryptography;

namespace MelsaRa.AppBuster.Feed;

/// <summary>The schema numbers of the feed payloads this program reads.</summary>
public static class FeedPayload
{
   /// <summary>The CVE database channel.</summary>
   public const int CveV2 = 2;
}

/// <summary>Where a feed is and how it is checked.</summary>
public sealed record FeedClientOptions
{
   /// <summary>The address of manifest.json; the signatures and key set lie beside it.</summary>
   public required Uri ManifestUrl { get; init; }

   public required FeedVerifierOptions Verification { get; init; }

   /// <summary>Optional handler for the HTTP client (tests, proxies).</summary>
   public HttpMessageHandler HttpHandler { get; init; }
}

/// <summary>The outcome of <see cref="FeedClient.CheckAsync" />.</summary>
public sealed record FeedCheckResult
{
   /// <summary>The server answered 304 to the ETag sent; <see cref="Feed" /> is null then.</summary>
   public bool NotModified { get; init; }

   public VerifiedFeed Feed { get; init; }

   /// <summary>The ETag of manifest.json as the server gave it.</summary>
   public string ETag { get; init; }
}

/// <summary>
/// Loads and verifies a signed feed.
/// </summary>
public sealed class FeedClient : IDisposable
{
   private readonly FeedClientOptions _Options;
   private readonly HttpClient _Http;

   public FeedClient(FeedClientOptions options)
   {
      ArgumentNullException.ThrowIfNull(options);
      _Options = options;
      _Http = options.HttpHandler is null ? new HttpClient() : new HttpClient(options.HttpHandler, disposeHandler: false);
   }

   /// <summary>
   /// Loads the manifest and, when it changed, its signature and the key set, and verifies them
   /// against the stored state. A failed check throws FeedVerificationException.
   /// </summary>
   public async Task<FeedCheckResult> CheckAsync(FeedTrustState state, string etag, CancellationToken cancellation = default)
   {
      using var request = new HttpRequestMessage(HttpMethod.Get, _Options.ManifestUrl);
      if (!string.IsNullOrEmpty(etag))
         request.Headers.TryAddWithoutValidation("If-None-Match", etag);

      using var response = await _Http.SendAsync(request, cancellation).ConfigureAwait(false);
      if (response.StatusCode == HttpStatusCode.NotModified)
         return new FeedCheckResult { NotModified = true, ETag = etag };

      response.EnsureSuccessStatusCode();
      var manifest = await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);

      var bundle = new FeedBundle
      {
         Manifest = manifest,
         ManifestSignature = await GetAsync("manifest.sig", cancellation).ConfigureAwait(false),
         Keys = await GetAsync("keys.json", cancellation).ConfigureAwait(false),
         KeysSignature = await GetAsync("keys.sig", cancellation).ConfigureAwait(false),
      };

      return new FeedCheckResult
      {
         Feed = new FeedVerifier(_Options.Verification).Verify(bundle, state),
         ETag = response.Headers.ETag?.ToString(),
      };
   }

   /// <summary>
   /// Downloads a package of a verified manifest into <paramref name="path" />, reporting the bytes
   /// received. Size and SHA-256 must be those the manifest gives, or the file is deleted and
   /// InvalidDataException thrown.
   /// </summary>
   public async Task DownloadAsync(FeedPackage package, string path, IProgress<long> progress = null, CancellationToken cancellation = default)
   {
      ArgumentNullException.ThrowIfNull(package);
      try
      {
         using var response = await _Http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
         response.EnsureSuccessStatusCode();

         using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
         long total = 0;
         await using (var source = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false))
         await using (var target = File.Create(path))
         {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
            {
               total += read;
               if (total > package.Size)
                  throw new InvalidDataException($"{package.Url} is larger than the {package.Size} bytes announced.");
               hash.AppendData(buffer, 0, read);
               await target.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
               progress?.Report(total);
            }
         }

         if (total != package.Size)
            throw new InvalidDataException($"{package.Url} gave {total} bytes, the manifest announced {package.Size}.");

         if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), package.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{package.Url} does not have the SHA-256 the manifest gives.");
      }
      catch
      {
         File.Delete(path);
         throw;
      }
   }

   public void Dispose() => _Http.Dispose();

   private Task<byte[]> GetAsync(string name, CancellationToken cancellation)
      => _Http.GetByteArrayAsync(new Uri(_Options.ManifestUrl, name), cancellation);
}
