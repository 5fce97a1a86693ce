/*
 * Reads the user store first and falls back to the machine store only when the user store returns
 * null. Saves always go to the user store, and reach the machine store only when the elevation
 * check returns true.
 */
using MelsaRa.License.ClientLib;

namespace MelsaRa.AppBuster.Premium.Lib.Licensing;

/// <summary>
/// Combines a user-local store with a machine-local store. Load returns the user license and falls back to the
/// machine license. Save writes the user store, and also the machine store when the process is elevated.
/// </summary>
public sealed class UserThenMachineLicenseStore : ILicenseStore
{
    private ILicenseStore _User;
    private ILicenseStore _Machine;
    private Func<bool> _IsElevated;

    public UserThenMachineLicenseStore(ILicenseStore user, ILicenseStore machine, Func<bool> isElevated)
    {
        _User = user;
        _Machine = machine;
        _IsElevated = isElevated;
    }

    public string Load() => _User.Load() ?? _Machine.Load();

    public void Save(string encryptedLicense)
    {
        _User.Save(encryptedLicense);

        bool elevated;
        // An elevation check that throws counts as not elevated, so the user copy written above
        // stays and Save does not throw.
        try { elevated = _IsElevated(); }
        catch { elevated = false; }

        if (elevated)
            _Machine.Save(encryptedLicense);
    }
}
