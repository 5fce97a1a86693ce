/*
 * Declares the calls through which a profile's items reach the system: one app removal and two
 * setting switches.
 */
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>
/// The two kinds of change a profile can apply: removing an app, and flipping an environment setting.
/// </summary>
public interface IProfileApplyActions
{
    bool Remove(AppPackage app, AppPackage.RemovalType removalType);

    string SetStartMenuAdsBlocked(bool blocked);

    void SetFeatureHintsShown(bool show);
}
