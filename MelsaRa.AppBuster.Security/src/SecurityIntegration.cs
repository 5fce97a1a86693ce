/*
 * Holds the host for the whole process in one static field. Initialize sets it and logs the
 * product version, Host hands it out and throws InvalidOperationException while it is unset, and
 * Reset clears it.
 */
using System;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Security;

/// <summary>
/// Whether security runs, and the values from the app around it.
/// </summary>
/// <remarks>
/// Set once from AppBuster.UI on application start and reset when shutting the application down.
/// </remarks>
public static class SecurityIntegration
{
    private static ISecurityHost? _Host;

    /// <summary>Whether <see cref="Initialize"/> was called.</summary>
    public static bool IsInitialized => _Host is not null;

    /// <summary>The values from the app; <see cref="ISecurityHost"/> explains them.</summary>
    public static ISecurityHost Host => _Host ?? throw new InvalidOperationException("The security integration has not been initialized.");

    public static void Initialize(ISecurityHost host)
    {
        // A null host is refused, so IsInitialized is true only with a host set.
        _Host = host ?? throw new ArgumentNullException(nameof(host));
        Logging.Internals.Log?.Info("Security integration initialized ({0}).", host.ProductVersion);
    }

    /// <summary>Takes back what is set.</summary>
    public static void Reset() => _Host = null;
}
