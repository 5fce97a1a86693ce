/*
 * Gives the main application's detail windows a single call that wraps a package in a security
 * section control. The control is returned as a plain UIElement, so the caller needs no knowledge
 * of its concrete type.
 */
using System.Runtime.Versioning;
using System.Windows;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Security;

namespace MelsaRa.AppBuster.Premium.Lib.Integration
{
    /// <summary>
    /// Entry point for the free application's windows: one call builds the Security block for any app.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class PremiumAppDetails
    {
        /// <summary>
        /// Builds the Security block for <paramref name="app"/>. Returns null for a null app.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static UIElement? CreateSection(AppPackage app)
        {
            // Each call builds a new control for the package; a null package yields null rather
            // than an empty section.
            return app == null ? null : new AppSecuritySection(app);
        }
    }
}
