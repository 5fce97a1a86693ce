/*
 * Holds two replaceable providers, one for whether Premium runs and one for the license text, and
 * calls them on each read. A provider that throws gives a fixed fallback instead of an exception.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Licensing;

/// <summary>
/// What the shared UI shows about the Premium license (About dialog, support export).
/// PremiumIntegration.ConfigurePremiumLicensing fills it from PremiumLicensing.Status.
/// </summary>
public static class PremiumLicense
{
    /// <summary>
    /// Whether Premium functions run. It is configured together with Source, and false when the provider fails.
    /// </summary>
    public static bool IsLicensed
    {
        get
        {
            try { return _IsLicensed(); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Wraps a fixed text in a provider, so both overloads store the same kind of value.
    /// </summary>
    public static void Configure(Func<bool> isLicensed, string source) => Configure(isLicensed, () => source);

    public static void Configure(Func<bool> isLicensed, Func<string> source)
    {
        _IsLicensed = isLicensed ?? throw new ArgumentNullException(nameof(isLicensed));
        _Source = source ?? throw new ArgumentNullException(nameof(source));
    }

    /// <summary>
    /// Restores the same defaults as the field initializers below: Premium on and a fixed build
    /// text.
    /// </summary>
    internal static void Reset() => Configure(() => true, "Premium Edition build");
    private static Func<bool> _IsLicensed = () => true;
    private static Func<string> _Source = () => "Premium Edition build";

    public static string Source
    {
        get
        {
            // Evaluated per access.
            try { return _Source(); }
            catch (Exception ex) { return "license state unknown: " + ex.Message; }
        }
    }
}
