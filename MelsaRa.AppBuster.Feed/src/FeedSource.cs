/*
 * Decides whether a feed link may be fetched. It must be an absolute HTTPS URI with no user info,
 * and its host must be the allowed domain or a subdomain of it. The string overload parses the
 * text and hands the result to the Uri overload. A null or blank domain falls back to
 * DefaultAllowedDomain.
 */
using System;

namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// Entscheidungen über die Herkunft von Links aus dem Feed.
/// </summary>
public static class FeedSource
{
   /// <summary>
   /// Die vorgesehene Herkunft.
   /// </summary>
   public const string DefaultAllowedDomain = "vendor-updates.example";

   /// <summary>
   /// Prüft, ob die Adresse zulässig ist.
   /// </summary>
   public static bool IsAllowed(string url, string allowedDomain = null)
   {
      if (string.IsNullOrWhiteSpace(url))
         return false;

      return Uri.TryCreate(url, UriKind.Absolute, out var uri) && IsAllowed(uri, allowedDomain);
   }

   public static bool IsAllowed(Uri uri, string allowedDomain = null)
   {
      if (uri is not { IsAbsoluteUri: true })
         return false;

      // Ohne TLS gibt es keine Vertraulichkeit; damit verliert auch die Signatur
      // ihren Sinn, denn ein leitungsebener Angreifer könnte einen falschen
      // Liste in einem unverschlüsselten Rumpf einsetzen.
      if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
         return false;

      // Anmeldedaten in der Adresse sind unerwünscht: Sie lassen einen fremden
      // Host wie die vorgesehene Herkunft aussehen.
      if (!string.IsNullOrEmpty(uri.UserInfo))
         return false;

      // The domain is trimmed and lowercased and the host is lowercased, so the ordinal comparison
      // below ignores case.
      var domain = (string.IsNullOrWhiteSpace(allowedDomain) ? DefaultAllowedDomain : allowedDomain)
         .Trim().ToLowerInvariant();

      // For the domain vendor-updates.example, cdn.vendor-updates.example passes.
      // evilvendor-updates.example fails, because a dot must come directly before the domain.
      var host = uri.Host.ToLowerInvariant();

      // Die Tochterdomains eingeschlossen, aber nichts, was nur darauf endet.
      return host.Equals(domain, StringComparison.Ordinal)
         || host.EndsWith("." + domain, StringComparison.Ordinal);
   }
}
