/*
 * Keeps the main application's host in static state and hands a wrapped form of it to the security
 * layer. Initialize must run before Host is read, otherwise Host throws. Reset undoes both steps
 * so initialization can run again.
 */
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.AppBuster.Security;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Premium.Lib.Integration
{
    /// <summary>
    /// Entry point for the free application: hands its host over to the security layer.
    /// </summary>
    public static class PremiumIntegration
    {
        /// <summary>
        /// Null until Initialize runs and again after Reset; IsInitialized and Host both read only
        /// this field.
        /// </summary>
        private static IPremiumHost? _Host;

        /// <summary>
        /// True once <see cref="Initialize(IPremiumHost)"/> has been called.
        /// </summary>
        public static bool IsInitialized => _Host != null;

        /// <summary>
        /// The host handed over at initialization. Throws when the integration has not been initialized.
        /// </summary>
        public static IPremiumHost Host => _Host ?? throw new InvalidOperationException("The Premium integration has not been initialized.");

        /// <summary>
        /// Keeps the host and initializes the security layer against it.
        /// </summary>
        public static void Initialize(IPremiumHost host)
        {
            // A null host throws before anything is stored or passed on.
            _Host = host ?? throw new ArgumentNullException(nameof(host));

            // The security layer receives an adapter built around the host, not the host itself.
            SecurityIntegration.Initialize(new PremiumSecurityHost(host));

            Logging.Internals.Log?.Info("Premium integration initialized ({0} {1}).", host.ProductNameLong, host.ProductVersion);
        }

        /// <summary>
        /// Fills PremiumLicense from PremiumLicensing.Status, so the Premium functions run only
        /// while the licence state is valid, and the About dialog shows that state.
        /// </summary>
        public static void ConfigurePremiumLicensing()
            => PremiumLicense.Configure(() => PremiumLicensing.Status.IsLicenseValid, () => PremiumLicensing.Status.Describe());

        /// <summary>
        /// Restores the original state, so the integration can be initialized again.
        /// </summary>
        internal static void Reset()
        {
            // Clearing the field makes IsInitialized false and makes Host throw until the next
            // Initialize.
            _Host = null;
            SecurityIntegration.Reset();
        }
    }
}
